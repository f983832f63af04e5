using System.ServiceProcess;

namespace KeepAliveService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            // This constructor logs to the service's own event log. ServiceBase.Run blocks until
            // the service stops.
            ServicesToRun = new ServiceBase[] { new KeepAliveService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
