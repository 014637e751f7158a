/*
 * Authenticates against a cloud server through CloudManager, then pulls orders down and/or pushes
 * local tables up, reusing the session id from that one authentication for every call. The
 * constructor only stores the workstation id and the credentials. Start and StartDownload each
 * build a fresh CloudManager from those fields, so nothing else is shared between calls. Within
 * Start, download always runs before upload. The two string helpers re-encode text and are not
 * used by the exchange flow shown here.
 */
using System;
using System.Text;
using org.quanenix.cloud;
using System.Data.SqlClient;
using Server.Данные;

namespace Server.Cloud
{
    class Cloud
    {
        // cloud
        public string CloudServer;
        public string UserName;
        public string Password;
        private string ws_id;
        private string ws_name;
        /// <summary>
        /// Upload path passed unchanged, together with CloudServer and ws_id, to every order
        /// download and table upload.
        /// </summary>
        private string url_upload = "/upload";
        /// <summary>
        /// Command string sent with every table upload in Start.
        /// </summary>
        private string COMMAND_RELOAD = "reload";

        public Cloud(
            string ws_id,
            string ws_name,
            string CloudServer, 
            string UserName, 
            string Password)
        {
            // cloud 
            this.ws_id = ws_id;
            this.ws_name = ws_name;
            this.CloudServer = CloudServer;
            this.UserName = UserName;
            this.Password = Password;
        }

        /// <summary>
        /// The bytes come from Encoding.Default, the process's default encoding, so the same input
        /// can give different Base64 on machines with different defaults; "AB" gives "QUI="
        /// wherever that default encodes ASCII letters as single bytes.
        /// </summary>
        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes
                  = System.Text.Encoding.Default.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Same path as Start(false, true): a failed authentication returns silently, otherwise
        /// Order.getOrders is called repeatedly until it returns false.
        /// </summary>
        public void StartDownload()
        {
            CloudManager cloudManager = new CloudManager(CloudServer, UserName, Password);
            ResultQuery authemtication = cloudManager.Авторизация();
            if (authemtication.result)
            {
                bool result = false;
                do
                {
                    result = Order.getOrders(cloudManager.session_id, CloudServer, url_upload, ws_id);
                } while (result);
            }
        }

        public void Start(
            bool upload,
            bool download)
        {
            CloudManager cloudManager = new CloudManager(CloudServer, UserName, Password);
            ResultQuery authemtication = cloudManager.Авторизация();
            // If authentication fails, both flags are ignored and the method returns with no error
            // reported.
            if (authemtication.result)
            {
                if (download)
                {
                    bool result = false;
                    // getOrders runs at least once and repeats for as long as it returns true, so
                    // the loop ends only when it returns false.
                    do
                    {
                        result = Order.getOrders(cloudManager.session_id, CloudServer, url_upload, ws_id);
                    } while (result);
                }

                if (upload)
                {
                    // Sixteen tables are sent one after another with the same session, in this
                    // fixed order, each through its table class's SendToCloud.
                    companies.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    clients.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    addresses.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    goods.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    goodsgroups.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    rates.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    stocks.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    units.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    units_of_measurement.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    manufacturers.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    types_of_order.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    prices.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    storages.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    
                    statuses.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    OrderStatus.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                    OrderStringAccept.SendToCloud(COMMAND_RELOAD, cloudManager.session_id, CloudServer, url_upload, ws_id);
                }
            }
        }

        /// <summary>
        /// Encodes the text to windows-1251 bytes, converts those bytes to UTF-8 and decodes them
        /// with UTF-8, so a string comes back, not bytes; characters that windows-1251 cannot
        /// represent are replaced by the encoder's fallback in the first step.
        /// </summary>
        public string converttoUTF8(string data)
        {
            System.Text.Encoding srcEnc = System.Text.Encoding.GetEncoding("windows-1251");
            System.Text.Encoding dstEnc = System.Text.Encoding.UTF8;
            
            byte[] buffer = srcEnc.GetBytes(data);
            byte[] buffer2 = System.Text.Encoding.Convert(srcEnc, dstEnc, buffer);
            
            return dstEnc.GetString(buffer2);
        }
    }
}
