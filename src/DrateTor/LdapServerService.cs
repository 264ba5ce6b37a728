using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using ServerRequestManagerLdapLib;

namespace DrateTor
{
    public partial class LdapServerService : ServiceBase
    {
        private Thread _serviceThread;
        private ServerRequestManagerLdap _srp = new ServerRequestManagerLdap();     

        public LdapServerService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

            // Creating an event source needs administrator rights; running as Local System allows
            // it, and the check keeps later starts from repeating it.
            if(!EventLog.SourceExists(Utils.GetEventSourceName()))
            {
                EventLog.CreateEventSource(Utils.GetEventSourceName(), Utils.GetEventLogName());
                Utils.WriteLogEntry(Utils.GetEventSourceName(), "Created Event Source:" + Utils.GetEventSourceName() + " EventLogName:" + Utils.GetEventLogName(), EventLogEntryType.Information);
            }

            StartService();
        }

        protected override void OnStop()
        {
            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Stopping Service", EventLogEntryType.Information);

            // The server is stopped through the current _srp, which StartService replaced and
            // handed to its thread, so the instance started is the one stopped.
            _srp.ServerStop();
            _serviceThread = null;
            // A fresh instance is left so a later start or stop never reuses a stopped server.
            _srp = new ServerRequestManagerLdap();

            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Service Stopped", EventLogEntryType.Information);
        }

        protected void StartService()
        {
            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Starting Service", EventLogEntryType.Information);

            // Replaces the instance made at construction here, before OnStart returns, and hands
            // it to the thread, so a stop that comes before the thread runs still stops it.
            _srp = new ServerRequestManagerLdap();
            // ServerStart runs on this thread so OnStart can return before the server finishes
            // starting.
            _serviceThread = new Thread(StartServerThread);
            _serviceThread.Start(_srp);

            // Logged once the thread is launched, not once the server is listening.
            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Service Started", EventLogEntryType.Information);
        }

        private void StartServerThread(object srp)
        {
            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Starting Server Thread", EventLogEntryType.Information);
            ((ServerRequestManagerLdap)srp).ServerStart();
        }
    }
}
