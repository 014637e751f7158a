namespace Server.WebReferenceGARVORO {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="QuanenixGARVOROExchangeSoapBinding", Namespace="http://quanenix.org")]
    public partial class QuanenixGARVOROExchange : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetDevicesOperationCompleted;
        
        private System.Threading.SendOrPostCallback SetDeviceOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDataOperationCompleted;
        
        private System.Threading.SendOrPostCallback StatusOfExchangeOperationCompleted;
        
        private System.Threading.SendOrPostCallback SetOrderOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public QuanenixGARVOROExchange() {
            this.Url = global::Server.Properties.Settings.Default.GARVOROServerService_WebReferenceGARVORO_QuanenixGARVOROExchange;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event GetDevicesCompletedEventHandler GetDevicesCompleted;
        
        public event SetDeviceCompletedEventHandler SetDeviceCompleted;
        
        public event GetDataCompletedEventHandler GetDataCompleted;
        
        public event StatusOfExchangeCompletedEventHandler StatusOfExchangeCompleted;
        
        public event SetOrderCompletedEventHandler SetOrderCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://quanenix.org#QuanenixGARVOROExchange:GetDevices", RequestNamespace="http://quanenix.org", ResponseNamespace="http://quanenix.org", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return", IsNullable=true)]
        public string GetDevices() {
            object[] results = this.Invoke("GetDevices", new object[0]);
            return ((string)(results[0]));
        }
        
        public void GetDevicesAsync() {
            this.GetDevicesAsync(null);
        }
        
        public void GetDevicesAsync(object userState) {
            if ((this.GetDevicesOperationCompleted == null)) {
                this.GetDevicesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDevicesOperationCompleted);
            }
            this.InvokeAsync("GetDevices", new object[0], this.GetDevicesOperationCompleted, userState);
        }
        
        private void OnGetDevicesOperationCompleted(object arg) {
            if ((this.GetDevicesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDevicesCompleted(this, new GetDevicesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://quanenix.org#QuanenixGARVOROExchange:SetDevice", RequestNamespace="http://quanenix.org", ResponseNamespace="http://quanenix.org", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return")]
        public string SetDevice(string Soft, string DeviceID) {
            object[] results = this.Invoke("SetDevice", new object[] {
                        Soft,
                        DeviceID});
            return ((string)(results[0]));
        }
        
        public void SetDeviceAsync(string Soft, string DeviceID) {
            this.SetDeviceAsync(Soft, DeviceID, null);
        }
        
        public void SetDeviceAsync(string Soft, string DeviceID, object userState) {
            if ((this.SetDeviceOperationCompleted == null)) {
                this.SetDeviceOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSetDeviceOperationCompleted);
            }
            this.InvokeAsync("SetDevice", new object[] {
                        Soft,
                        DeviceID}, this.SetDeviceOperationCompleted, userState);
        }
        
        private void OnSetDeviceOperationCompleted(object arg) {
            if ((this.SetDeviceCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SetDeviceCompleted(this, new SetDeviceCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://quanenix.org#QuanenixGARVOROExchange:GetData", RequestNamespace="http://quanenix.org", ResponseNamespace="http://quanenix.org", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return")]
        public string GetData(string DeviceID, string Soft, string Table) {
            object[] results = this.Invoke("GetData", new object[] {
                        DeviceID,
                        Soft,
                        Table});
            return ((string)(results[0]));
        }
        
        public void GetDataAsync(string DeviceID, string Soft, string Table) {
            this.GetDataAsync(DeviceID, Soft, Table, null);
        }
        
        public void GetDataAsync(string DeviceID, string Soft, string Table, object userState) {
            if ((this.GetDataOperationCompleted == null)) {
                this.GetDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDataOperationCompleted);
            }
            this.InvokeAsync("GetData", new object[] {
                        DeviceID,
                        Soft,
                        Table}, this.GetDataOperationCompleted, userState);
        }
        
        private void OnGetDataOperationCompleted(object arg) {
            if ((this.GetDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDataCompleted(this, new GetDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://quanenix.org#QuanenixGARVOROExchange:StatusOfExchange", RequestNamespace="http://quanenix.org", ResponseNamespace="http://quanenix.org", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return")]
        public string StatusOfExchange(string DeviceID, string Soft, string Table, string Status, string Comment) {
            object[] results = this.Invoke("StatusOfExchange", new object[] {
                        DeviceID,
                        Soft,
                        Table,
                        Status,
                        Comment});
            return ((string)(results[0]));
        }
        
        public void StatusOfExchangeAsync(string DeviceID, string Soft, string Table, string Status, string Comment) {
            this.StatusOfExchangeAsync(DeviceID, Soft, Table, Status, Comment, null);
        }
        
        public void StatusOfExchangeAsync(string DeviceID, string Soft, string Table, string Status, string Comment, object userState) {
            if ((this.StatusOfExchangeOperationCompleted == null)) {
                this.StatusOfExchangeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnStatusOfExchangeOperationCompleted);
            }
            this.InvokeAsync("StatusOfExchange", new object[] {
                        DeviceID,
                        Soft,
                        Table,
                        Status,
                        Comment}, this.StatusOfExchangeOperationCompleted, userState);
        }
        
        private void OnStatusOfExchangeOperationCompleted(object arg) {
            if ((this.StatusOfExchangeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.StatusOfExchangeCompleted(this, new StatusOfExchangeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://quanenix.org#QuanenixGARVOROExchange:SetOrder", RequestNamespace="http://quanenix.org", ResponseNamespace="http://quanenix.org", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return")]
        public string SetOrder(string DeviceID, string Soft, string Order) {
            object[] results = this.Invoke("SetOrder", new object[] {
                        DeviceID,
                        Soft,
                        Order});
            return ((string)(results[0]));
        }
        
        public void SetOrderAsync(string DeviceID, string Soft, string Order) {
            this.SetOrderAsync(DeviceID, Soft, Order, null);
        }
        
        public void SetOrderAsync(string DeviceID, string Soft, string Order, object userState) {
            if ((this.SetOrderOperationCompleted == null)) {
                this.SetOrderOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSetOrderOperationCompleted);
            }
            this.InvokeAsync("SetOrder", new object[] {
                        DeviceID,
                        Soft,
                        Order}, this.SetOrderOperationCompleted, userState);
        }
        
        private void OnSetOrderOperationCompleted(object arg) {
            if ((this.SetOrderCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SetOrderCompleted(this, new SetOrderCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
