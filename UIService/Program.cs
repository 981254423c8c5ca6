using System.ServiceProcess;

namespace UIService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {

            // Registers the single Main service with the service control manager and blocks until
            // it stops.
            ServiceBase.Run(new ServiceBase[] { new Main() });
        }
    }
}
