/*
 * Entry point that hands one GARVOROServer instance to the Windows service runtime, which blocks
 * until the service stops.
 */
using System.Data.SqlClient;
using System.ServiceProcess;

namespace ServerService
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new GARVOROServer() 
			
            };
            ServiceBase.Run(ServicesToRun);            

        }
    }
}
