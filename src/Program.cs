/*
 * Hands one ACServerWatcher instance to ServiceBase.Run, which blocks while the Service Control
 * Manager drives its OnStart and OnStop.
 */
using System.ServiceProcess;

namespace AcServerWatcher
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ACServerWatcher() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
