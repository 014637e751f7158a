/*
 * Runs the server as a Windows service under the name set in InitializeComponent. The listener is
 * created once in the constructor, started in OnStart and stopped in OnStop.
 */
namespace ServerService
{
    using System.ComponentModel;
    using System.ServiceProcess;
    using System.Data.OleDb;
    using System.Configuration.Install;
    using Server;


    public class GARVOROServer : System.ServiceProcess.ServiceBase
        {

            private System.ComponentModel.IContainer components = null;
            Слушатель слушатель;

/// <summary> 
/// Освободить все используемые ресурсы.
/// </summary>
protected override void Dispose( bool disposing )
{
	// Only the component container is released here; the listener is not disposed by this method.
	if( disposing && components != null )
		{
		components.Dispose();
		}
	base.Dispose( disposing );
}

private void InitializeComponent() {
    this.components = new System.ComponentModel.Container();
    this.ServiceName = "TalroVio"; //Сюда название сервиса
}

            public GARVOROServer()
            {
                // Этот вызов требуется для работы конструктора.
                InitializeComponent();
                this.слушатель = new Слушатель();
            }
            
            protected override void OnStart(string[] args)
            {
                слушатель.Старт();
            }

            protected override void OnStop() {
                слушатель.Стоп();
            }
        }
    }
