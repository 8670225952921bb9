/*
 * Runs a CompilerServer as a Windows service: OnStart creates it and starts its request loop on a
 * new STA thread, and OnStop cancels that loop. Start hands this service to the service
 * controller.
 */
namespace ServiceLib
{
    using System.ServiceProcess;
    using System.Threading;

    public class Service : ServiceBase
    {
        private CompilerServer server;

        public void Start()
        {
            Run(this);
        }

        protected override void OnStart(string[] args)
        {
            server = new CompilerServer();
            // WPF renders only on STA threads.
            var thread = new Thread(server.Start);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        protected override void OnStop()
        {
            server.Stop();
        }
    }
}
