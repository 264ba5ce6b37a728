/*
 * Runs the LDAP gateway's TCP listener. ServerStart loads the settings, binds and starts a
 * TcpListener and starts a listener thread. It then keeps the calling thread in a 100 ms poll
 * until ServerStop sets the volatile shutdown flag and stops the listener. The listener thread
 * accepts clients one by one and refreshes the settings at each accept. It gives each socket, the
 * settings and a new Server to a thread of its own, which passes the connection to Server's TLS or
 * plain handler.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Libs.LDAP;


namespace ServerRequestManagerLdapLib
{
    public class ServerRequestManagerLdap
    {
        /// <summary>
        /// Settings loaded by Refresh; each accepted connection refreshes them and hands them to
        /// that client's thread.
        /// </summary>
        private readonly LdapServerParams _serverparms = new LdapServerParams();
        /// <summary>
        /// Volatile so the ServerStart loop and the listener thread see ServerStop's write without
        /// a lock.
        /// </summary>
        private volatile bool _shutdown;
        private Thread _listenThread;
        private TcpListener _tcpListener;
      
        public enum SendOtpDeliveryMethods
        {
            None = -1,
            Sms = 0,
            Email = 1,
            Voice = 2,
            SmsPushQuestion = 3,
            PushFidoU2FQuestion = 4,
            PushAppQuestion = 5,
            PushOtp = 6,
            PushVoice = 7
        }

        public enum TargetSfaDirectory
        {
            SyleLio=0,
            Ad=1,
            Ldap=2,
           
        }

        /// <summary>
        /// Sets the flag and stops the listener, which ends its pending accept and its thread.
        /// </summary>
        public int ServerStop()
        {
            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Ldap Service-Getting Shutdown Request",
                EventLogEntryType.Information,
                2, 1, null);
            _shutdown = true;
            _tcpListener?.Stop();
            return 0;
        }

        /// <summary>
        /// Reads the third part of a four-part version as a count of days after the start of 2000
        /// and formats that day as MM-dd-yy; in "1.2.7000.5" the count is 7000. Other shapes, a
        /// non-numeric part or a day out of range return an empty string.
        /// </summary>
        public static string GetBuildDate(string build)
        {
            var buildDate = string.Empty;
            try
            {
                var rev = build.Split('.');
                if (rev.Length == 4)
                {
                    var mydate = new DateTime(2000, 1, 1, 0, 0, 0);
                    mydate = mydate.AddDays(Convert.ToDouble(rev[2]));
                    buildDate = mydate.ToString("MM-dd-yy");
                }
            }
            catch (Exception)
            {
            }
            return buildDate;
        }

        /// <summary>
        /// Returns 1 if the settings cannot be loaded or the listener cannot be started. Otherwise
        /// the calling thread stays in the loop until ServerStop, then returns 0.
        /// </summary>
        public int ServerStart()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            string myVersion = String.Format("Build: {0} [{1}]", version, GetBuildDate(version.ToString()));
           Utils.WriteLogEntry(Utils.GetEventSourceName(), "Starting: " + myVersion,
                EventLogEntryType.Information, 2, 1, null);

            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Reading configuration file ldap.conf",
               EventLogEntryType.Information, 2, 1, null);
            
            // A false Refresh result ends startup with 1 before any socket is opened.
            if (!GetServerParams())
            {
                Utils.WriteLogEntry(Utils.GetEventSourceName(), "Could not find config file (ldap.conf). Shutting down.",
                    EventLogEntryType.Information, 2, 1, null);
                return 1;
            }

            // The setup runs once; after it the loop only waits for the flag.
            var started = false;
            while (!_shutdown)
            {
                if (!started)
                    try
                    {
                        // Binds on LdapGatewayEndPoint, or on every interface when it is empty. The
                        // address and port are read once here, so a later settings refresh does not rebind.
                        _tcpListener = new TcpListener(string.IsNullOrEmpty(_serverparms.LdapGatewayEndPoint) ? IPAddress.Any : IPAddress.Parse(_serverparms.LdapGatewayEndPoint), _serverparms.LdapGatewayPort);
                        // Started here, so a port already in use returns 1 below.
                        _tcpListener.Start();

                        _listenThread = new Thread(ListenForClients);
                        Utils.WriteLogEntry(Utils.GetEventSourceName(), "Listener: Starting",
                            EventLogEntryType.Information, 2, 1, null);
                        _listenThread.Start(_serverparms);
                        Utils.WriteTraceFile("Listener: Started Waiting For Requests...... ");
                        started = true;
                    }
                    catch (Exception ex)
                    {
                        // A malformed endpoint that IPAddress.Parse rejects, a port out of range
                        // or a busy port all end here with 1.
                        Utils.WriteTraceFile("Listener: Exception: " + ex.Message + " " + ex);
                        return 1;
                    }
                // Checks the flag every 100 ms, so ServerStart returns roughly that long after
                // ServerStop.
                Thread.Sleep(100);
            }

            Utils.WriteTraceFile("Listener: Ending On Shutdown Request.");
            return 0;
        }
        
        /// <summary>
        /// Serves accepts one after another and gives each client its own thread, so a slow client
        /// does not hold up the next accept.
        /// </summary>
        private void ListenForClients(Object options)
         {
             try
             {
             while (!_shutdown)
             {
                 //blocks until a client has connected to the server
                 //gets the client
                 TcpClient tcpclient = _tcpListener.AcceptTcpClient();

                 // The settings are refreshed before each client is handed off. The bool result is
                 // ignored, so a failed refresh still serves the client.
                 GetServerParams();

                 Utils.WriteTraceFile(
                     "Listener: Waiting for requests. _tcpListener.AcceptClientRequest()",
                     _serverparms.Trace);
               
                 var connParams = new ClientThreadStartParams
                     {
                         Tcpclientsocket = tcpclient,
                         Options=_serverparms
                     };
                    
                 connParams.Server = new Server();
                 // Threads created this way are foreground threads, so running client handlers
                 // keep the process alive after the listener ends.
                 var clientThread = new Thread(HandleClientCommEx);

                 Utils.WriteTraceFile("Listener: Request thread started",_serverparms.Trace);
                  clientThread.Start(connParams);
             }

             // Reached only if the flag is found set after an accept returns; a stop during a
             // blocked accept makes AcceptTcpClient throw and ends in the catch.
             _tcpListener.Stop();
             Utils.WriteTraceFile("Listener: Stopping On Shutdown Request.");
         }
             catch (Exception ex)
             {
                 // An exception from AcceptTcpClient ends the listener thread, and it is only
                 // traced.
                 Utils.WriteTraceFile("Listener: Could not start. Exception: " + ex.Message);
             }
    }

        /// <summary>
        /// Thread body for one client: uses the TLS handler when the settings hold a certificate,
        /// otherwise the plain one. Any exception is traced with its message only, so it ends this
        /// thread without reaching the process.
        /// </summary>
        private void HandleClientCommEx(Object clientParams)
         {
             Utils.WriteTraceFile("HandleClientCommEx called. ",_serverparms.Trace);
             Utils.WriteTraceFile("HandleClientCommEx Starting Thread.",_serverparms.Trace);
             var startParams = (ClientThreadStartParams)clientParams;
             try
             {
                 if (startParams.Options.SslX509Certificate != null)
                 {
                     startParams.Server.HandleClientSsl( startParams.Tcpclientsocket, startParams.Options,
                         startParams.Server);
                 }
                 else
                 {
                     startParams.Server.HandleClient(startParams.Tcpclientsocket,
                         startParams.Options, startParams.Server);
                 }
             }
             catch (Exception lException)
             {
                 Utils.WriteTraceFile("HandleClientCommEx error. Exception: " + lException.Message + ' ' ,_serverparms.Trace);
             }
             Utils.WriteTraceFile("HandleClientCommEx thread ended.",_serverparms.Trace);
         }

        /// <summary>
        /// ServerStart reads false as a missing configuration and stops; the listener thread
        /// ignores the result.
        /// </summary>
        public bool GetServerParams()
        {
            return  _serverparms.Refresh();
       }
    }
}
