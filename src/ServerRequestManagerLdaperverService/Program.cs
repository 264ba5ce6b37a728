using System.ServiceProcess;

namespace ServerRequestManagerLdaperverService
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
                new DrateTor.LdapServerService()
            };
            // Blocks while the service control manager drives the services; OnStart must return
            // promptly, so long work goes on its own thread.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
