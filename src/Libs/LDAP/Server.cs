/*
 * Accepts LDAP client connections over plain TCP or TLS and relays them to an upstream directory
 * through LdapConnectionDirect. Each connection handler parses request packets in a loop. Bind
 * requests are answered locally after their credentials are checked through the IDataSource. Every
 * other operation is forwarded as raw bytes, and the upstream reply is written back unchanged. A
 * successful bind, or a service-account validation done on the first non-bind request, sets a
 * per-connection bound flag. Unbind or abandon ends the loop, and the handler always closes the
 * client socket and the upstream connection when it finishes.
 */
using Libs.LDAP.Core;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security;
using System.Security.Principal;
using System.DirectoryServices.Protocols;
using ServerRequestManagerLdapLib;

using System.Diagnostics;
using System.IO.Compression;

using System.Globalization;

namespace Libs.LDAP
{
    public class Server
    {
        /// <summary>
        /// Settings loaded in the constructor. The handlers read trace flags and service-account
        /// credentials from here, while the options argument they receive supplies the upstream
        /// endpoint, TLS setting and certificate.
        /// </summary>
        readonly LdapServerParams _serverparms = new LdapServerParams();

        public Server()
        {            
            // The constructor builds its own data source, which the bind handlers use for every
            // credential check.
            this._source = new PelreZaDataModel();
            // Params are pushed into the data source only when Refresh reports success; otherwise
            // SetServerParams is not called at all.
            if (_serverparms.Refresh(null)) _source.SetServerParams(_serverparms);
        }

        /// <summary>
        /// Validates bind credentials and supplies the Domain whose ToString is the base DN that
        /// ExtractUser strips from bind names.
        /// </summary>
        private IDataSource _source;

        /// <summary>
        /// Predicates passed to Core.Utils.Any and SingleOrDefault to classify a packet's child
        /// attributes by LDAP operation.
        /// </summary>
        private bool IsBind(LdapAttribute attr)
        {
            return attr.LdapOperation == LdapOperation.BindRequest;
        }

        private bool IsSearch(LdapAttribute attr)
        {
            return attr.LdapOperation == LdapOperation.SearchRequest;
        }

        /// <summary>
        /// Both unbind and abandon are treated as the end of the session and stop the packet loop.
        /// </summary>
        private bool IsDisconnect(LdapAttribute attr)
        {
            return (attr.LdapOperation == LdapOperation.UnbindRequest) || (attr.LdapOperation == LdapOperation.AbandonRequest);
        }

        /// <summary>
        /// Writes for the plain and TLS streams are separate overloads because the two stream types
        /// are used directly. The LdapAttribute forms serialize the whole packet with GetBytes
        /// first.
        /// </summary>
        private void WriteAttributes(byte[] bytes, NetworkStream stream)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
        private void WriteAttributes(byte[] bytes, SslStream stream)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
        private void WriteAttributes(LdapAttribute attr, NetworkStream stream)
        {
            WriteAttributes(attr.GetBytes(), stream);
        }
        private void WriteAttributes(LdapAttribute attr, SslStream stream)
        {
            WriteAttributes(attr.GetBytes(), stream);
        }

        private string LogThread()
        {
            // Formats the context ID and managed thread ID as "{Thread;context;thread}".
            return "{Thread;" + System.Threading.Thread.CurrentContext.ContextID.ToString() + ";" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "}";
        }

        private string LogDate()
        {
            // Uses local time, invariant-culture formatting and a 12-hour clock (hh) with
            // milliseconds.
            return DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Depth-first dump of a packet tree to the packet trace file. Each attribute gets its own
        /// line prefixed by 3+indent dots, so a grandchild of the root (indent 2) gets five dots.
        /// Only the outermost call (indent 0) writes the begin and end banners, so callers start at
        /// 0 and recursion passes indent+1.
        /// </summary>
        public void LogPacket(LdapAttribute attribute, int indent)
        {
            if (indent == 0) ServerRequestManagerLdapLib.Utils.WriteTraceFile("----------PACKET BEGIN----------", this._serverparms.TracePacket);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile(new String('.', 3 + indent) + " " + attribute.ToString(), this._serverparms.TracePacket);
            foreach (LdapAttribute attr in attribute.ChildAttributes)
            {
                LogPacket(attr, indent + 1);
            }
            if (indent == 0) ServerRequestManagerLdapLib.Utils.WriteTraceFile("-----------PACKET END-----------", this._serverparms.TracePacket);
        }

        /// <summary>
        /// Reduces a bind DN to a bare, lower-cased user name. With baseDn "dc=big.shop,dc=com",
        /// the DN "cn=jdoe,ou=users,dc=big.shop,dc=com" first loses the base DN, giving
        /// "cn=jdoe,ou=users,". It then loses the trailing comma and the "cn=" prefix, and the loop
        /// cuts ",ou=users", returning "jdoe". baseDn is passed by ref but is never reassigned
        /// here.
        /// </summary>
        private string ExtractUser(string arg, ref string baseDn)
        {
            // Null or empty input is returned unchanged, so the callers' IsNullOrEmpty check still
            // catches it.
            if (String.IsNullOrEmpty(arg)) return arg;
            // A bind with exactly the base DN yields an empty user name.
            if (arg == baseDn)
            {
                arg = string.Empty;
            }
            else
            {
                // Every occurrence of the base DN is removed after trimming, and only then is the
                // rest lower-cased.
                var trimArg = arg.Trim().Replace(baseDn, string.Empty).ToLower();
                if (trimArg.EndsWith(","))
                {
                    trimArg = trimArg.Substring(0, trimArg.Length - 1);
                }
                // cn=,ou=,id=
                if (trimArg.ToLower().StartsWith("cn=") || trimArg.StartsWith("ou=") || trimArg.StartsWith("id="))
                {
                    // Only one three-character prefix is removed. "uid=" needs its own branch
                    // because it is four characters long.
                    trimArg = trimArg.Substring(3);
                }
                // uid=
                else if (trimArg.StartsWith("uid="))
                {
                    trimArg = trimArg.Substring(4);
                }
                // Now chop the domain part and self domain if any from the username string
                var pos = trimArg.LastIndexOf(',');
                // Each pass drops the text from the last comma onward, so the loop ends with only
                // what came before the first comma; for example, "jdoe,ou=users,o=x" becomes
                // "jdoe".
                if (pos != -1)
                {
                    while (pos != -1)
                    {
                        var aux = trimArg.Substring(pos + 1);
                        trimArg = trimArg.Substring(0, pos);
                        // cn=,ou=,id=
                        if (trimArg.ToLower().StartsWith("cn=") || trimArg.StartsWith("ou=") || trimArg.StartsWith("id="))
                        {
                            aux = aux.Substring(3);
                        }
                        // uid=
                        else if (aux.StartsWith("uid="))
                        {
                            aux = aux.Substring(4);
                        }
                        pos = trimArg.LastIndexOf(',');
                    }
                }
                arg = trimArg;
            }
            return arg;
        }

        /// <summary>
        /// Answers a bind request on the TLS stream. It reads the DN and password from the bind
        /// request, reduces the DN with ExtractUser, validates through the data source over
        /// ldapConn, and writes a BindResponse carrying the request's message ID. It returns true
        /// only when validation succeeded, and the caller stores that as the connection's bound
        /// flag. sfaOnly is passed to Validate unchanged.
        /// </summary>
        private bool HandleBindRequestSsl(SslStream stream, LdapConnectionDirect ldapConn, LdapPacket requestPacket, bool sfaOnly = false)
        {
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) started.....", _serverparms.Trace);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleBindRequestSsl(SslStream, LdapPacket, out bool). MessageId={0}", requestPacket.MessageId), _serverparms.Trace);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream, LdapPacket, out bool). Verifying bind request.", _serverparms.Trace);
            // Picks the bind-request child of the packet.
            LdapAttribute bindrequest = Core.Utils.SingleOrDefault<LdapAttribute>(requestPacket.ChildAttributes, o => o.LdapOperation == LdapOperation.BindRequest);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream, LdapPacket, out bool). Verifying bind complete.", _serverparms.Trace);
            // An LDAP bind request carries three children in order: version, name and credentials.
            // Any other shape returns false before anything is written, so the client gets no
            // reply to this message.
            if (bindrequest == null || bindrequest.ChildAttributes == null || bindrequest.ChildAttributes.Count != 3)
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) Invalid packet. bindrequest == null returning FALSE.....", _serverparms.Trace);
                return false; // Not a bind request
            }
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) Valid packet. Getting user creds..", _serverparms.Trace);

            // Base DN such as "dc=big.shop,dc=com", which is stripped from the bind name by
            // ExtractUser.
            var basedn = _source.Domain.ToString();
            var usernameDn = String.Empty;
            var username = string.Empty;
            var password = string.Empty;
            // Starts as a failure; only a true result from Validate switches it to success.
            var ldapResultCode = LdapResult.invalidCredentials;

            // Username may have other constituent parts; we chop them here
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - processing username.", true);
            // A null name child leaves usernameDn and username empty.
            if (bindrequest.ChildAttributes[1] == null)
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - null username attribute in packet.", true);
            }
            else
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - getting username from packet.", true);
                usernameDn = bindrequest.ChildAttributes[1].GetValue<String>();
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - usernameDn=" + usernameDn + " aux=" + basedn, true);
                username = ExtractUser(usernameDn, ref basedn);
            }

            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - processing password.", true);
            // A null credentials child leaves the password empty.
            if (bindrequest.ChildAttributes[2] == null)
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - null password attribute in packet.", true);
            }
            else
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - getting password from packet.", true);
                password = bindrequest.ChildAttributes[2].GetValue<String>();
            }

            // Special case to pass the user and password to the gateway and let the claims based login handle the user
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - checking ntlm.", true);
            if (usernameDn.ToLower().Equals("ntlm") && username.ToLower().Equals("ntlm"))
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - ntlm user passing though user and password as is.", true);
            }

            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - checking blank username.", true);
            if (String.IsNullOrEmpty(usernameDn) || string.IsNullOrEmpty(username))
            {
                // To handle pre-search validation, get service account to authenticate the bind for now. 
                usernameDn = _serverparms.LdapGatewayServiceAccount;
                username = ExtractUser(usernameDn, ref basedn);
                password = _serverparms.LdapGatewayServiceAccountPw;
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) - username is not provided. using service account.", true);
            }

            // Validate receives both the reduced name and the full DN, and its result alone
            // decides the response code.
            if (_source.Validate(ldapConn, username, usernameDn, password, sfaOnly))
            {
                ldapResultCode = LdapResult.success;
            }

            // The response reuses the request's message ID so the client can match it. The packet
            // is disposed after it is written and logged.
            LdapPacket bindResponsePacket = new LdapPacket(requestPacket.MessageId);
            bindResponsePacket.ChildAttributes.Add(new LdapResultAttribute(LdapOperation.BindResponse, ldapResultCode, "", ""));
            WriteAttributes(bindResponsePacket, stream);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequestSsl(SslStream,LdapPacket,out bool) completed. sending response to app:", _serverparms.TracePacket);
            if (_serverparms.Trace) LogPacket(bindResponsePacket, 0);
            bindResponsePacket.Dispose();

            return (ldapResultCode == LdapResult.success);
        }


        /// <summary>
        /// Plain-stream counterpart of HandleBindRequestSsl with the same checks, defaults and
        /// return value but fewer trace lines; a change to the bind rules has to be made in both.
        /// </summary>
        private bool HandleBindRequest(NetworkStream stream, LdapConnectionDirect ldapConn, LdapPacket requestPacket, bool sfaOnly = false)
        {
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream,LdapPacket,out bool) started.....", _serverparms.Trace);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleBindRequest(NetworkStream, LdapPacket, out bool). MessageId={0}", requestPacket.MessageId), _serverparms.Trace);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream, LdapPacket, out bool). Verifying bind request.", _serverparms.Trace);
            LdapAttribute bindrequest = Core.Utils.SingleOrDefault<LdapAttribute>(requestPacket.ChildAttributes, o => o.LdapOperation == LdapOperation.BindRequest);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream, LdapPacket, out bool). Verifying bind complete.", _serverparms.Trace);
            // Same three-child shape check. Returning false here sends no response and tells the
            // caller the connection is not bound.
            if (bindrequest == null || bindrequest.ChildAttributes == null || bindrequest.ChildAttributes.Count != 3)
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream,LdapPacket,out bool) Invalid packet. bindrequest == null returning FALSE.....", _serverparms.Trace);
                return false; // Not a bind request
            }
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream,LdapPacket,out bool) Valid packet. Getting user creds..", _serverparms.Trace);

            // Base DN read fresh from the data source's Domain for every bind.
            var basedn = _source.Domain.ToString();
            var usernameDn = String.Empty;
            var username = string.Empty;
            var password = string.Empty;
            var ldapResultCode = LdapResult.invalidCredentials;

            // Username may have other constituent parts; we chop them here
            if (bindrequest.ChildAttributes[1] == null)
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream,LdapPacket,out bool) - null username attribute in packet.", true);
            }
            else
            {
                usernameDn = bindrequest.ChildAttributes[1].GetValue<String>();
                username = ExtractUser(usernameDn, ref basedn);
            }

            if (bindrequest.ChildAttributes[2] == null)
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream,LdapPacket,out bool) - null password attribute in packet.", true);
            }
            else
            {
                password = bindrequest.ChildAttributes[2].GetValue<String>();
            }

            // Special case to pass the user and password to the gateway and let the claims based login handle the user
            if (usernameDn.ToLower().Equals("ntlm") && username.ToLower().Equals("ntlm"))
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream,LdapPacket,out bool) - ntlm user passing though user and password as is.", true);
            }

            if (String.IsNullOrEmpty(usernameDn) || string.IsNullOrEmpty(username))
            {
                // To handle pre-search validation, get service account to authenticate the bind for now. 
                usernameDn = _serverparms.LdapGatewayServiceAccount;
                username = ExtractUser(usernameDn, ref basedn);
                password = _serverparms.LdapGatewayServiceAccountPw;
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream, LdapPacket,out bool) - username is not provided. using service account.", true);
            }

            // A true result from Validate turns the default invalidCredentials code into success,
            // and that code also decides the return value.
            if (_source.Validate(ldapConn, username, usernameDn, password, sfaOnly))
            {
                ldapResultCode = LdapResult.success;
            }

            // The BindResponse is written to the plain stream under the request's message ID and
            // then disposed.
            LdapPacket bindResponsePacket = new LdapPacket(requestPacket.MessageId);
            bindResponsePacket.ChildAttributes.Add(new LdapResultAttribute(LdapOperation.BindResponse, ldapResultCode, "", ""));
            WriteAttributes(bindResponsePacket, stream);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleBindRequest(NetworkStream,LdapPacket,out bool) completed. sending response to app:", _serverparms.TracePacket);
            if (_serverparms.Trace) LogPacket(bindResponsePacket, 0);
            bindResponsePacket.Dispose();

            return (ldapResultCode == LdapResult.success);
        }


        /// <summary>
        /// Serves one client connection over TLS until the client disconnects or stops sending
        /// parsable packets. The handshake must succeed before any LDAP traffic. After it, the
        /// upstream connection is opened and packets are handled strictly in order, so a bind is
        /// answered before any later request is forwarded. The server argument supplies the data
        /// source for the fallback service-account check, while bind requests use this instance's
        /// own source.
        /// </summary>
        public void HandleClientSsl(System.Net.Sockets.TcpClient client, LdapServerParams options, Server server)
        {


            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) SSL is enabled. Starting process.", _serverparms.Trace);
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient)  - calling GetStream()", _serverparms.Trace);
            // Passing false for leaveInnerStreamOpen means closing sslstream also closes the
            // underlying TCP stream.
            SslStream sslstream = new SslStream(client.GetStream(), false);
            try
            {
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient)  - calling AuthenticateAsServer()", _serverparms.Trace);
                // Presents options.SslX509Certificate, requests no client certificate, accepts
                // only TLS 1.2 and checks certificate revocation.
                sslstream.AuthenticateAsServer(options.SslX509Certificate, false, SslProtocols.Tls12, true);
                SslUtil.DisplaySecurityLevel(sslstream, options.Trace);
                SslUtil.DisplaySecurityServices(sslstream, options.Trace);
                SslUtil.DisplayCertificateInformation(sslstream, options.Trace);
                SslUtil.DisplayStreamProperties(sslstream, options.Trace);
                // Set timeouts for the read and write to 5 seconds.
                sslstream.ReadTimeout = 5000;
                sslstream.WriteTimeout = 5000;
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) SSL - Waiting for client message...", true);
            }
            catch (System.Security.Authentication.AuthenticationException e)
            {
                // A failed handshake closes both the client and the TLS stream and returns before
                // any upstream connection is made.
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) SSL - Exception: " + e.Message, true);
                if (e.InnerException != null)
                {
                    ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) SSL - Inner exception: " + e.InnerException.Message, true);
                }
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) SSL - Authentication failed - closing the connections.", true);
                client.Close();
                sslstream.Close();
                return;
            }

            // Created before the try block so the finally block can close it on every path.
            LdapConnectionDirect ldapConn = new LdapConnectionDirect();
            // Declared outside the try block so the end-of-session check and the finally block can
            // both see the last parsed packet.
            LdapPacket requestPacket = null;
            try
            {
                // Per-connection bound flag. It is set by each bind result or by the fallback
                // service-account check, so a failed later bind clears an earlier success.
                bool postSearchBindComplete = false;
                // Stays true until a non-bind request is forwarded. Together with the bound flag,
                // it decides whether the compare-false reply is sent after the loop.
                bool nonSearch = true;
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) refreshing configuration parameters.", _serverparms.Trace);
                // options is refreshed at the start of every connection, before the upstream
                // endpoint and TLS setting are read from it.
                options.Refresh(null);

                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) getting LdapConnection()", _serverparms.Trace);
                // Opens the upstream connection with the endpoint, port and TLS flag from options.
                bool connected = ldapConn.Connect(options.LdapEndPoint, options.LdapEndPointPort, options.LdapUseTls, options.Trace, options.TracePacket);
                ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient) ldapConn.Connect() completed. Connected={0}", connected), _serverparms.Trace);
                long packetCnt = 0;
                // Reads one request packet per pass; a false result ends the session.
                while (LdapPacket.TryParsePacket(sslstream, out requestPacket))
                {
                    packetCnt++;
                    // The full packet tree is dumped only when packet tracing is on.
                    if (_serverparms.TracePacket)
                    {
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) Reading Ldap Request Data Packet:\r\n", _serverparms.Trace);
                        LogPacket(requestPacket, 0);
                    }
                    ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), PacketParsed ({0}) ", packetCnt), _serverparms.Trace);
                    // Checked before the bind and forward steps, so an unbind or abandon is never
                    // sent upstream.
                    if (Core.Utils.Any<LdapAttribute>(requestPacket.ChildAttributes, IsDisconnect))
                    {
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Abandon/Unbind Request received ({0}) ", packetCnt), _serverparms.Trace);
                        break;
                    }

                    if (Core.Utils.Any<LdapAttribute>(requestPacket.ChildAttributes, IsBind))
                    {
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Processing Bind Request ({0}) ", packetCnt), _serverparms.Trace);
                        // The bind result replaces the bound flag rather than adding to it.
                        postSearchBindComplete = HandleBindRequestSsl(sslstream, ldapConn, requestPacket, false);
                    }
                    else
                    {
                        // This runs on the first non-bind request that arrives without a
                        // successful bind. The configured service account is validated on ldapConn
                        // with sfaOnly set. A failure is only logged, and the request is still
                        // forwarded afterward.
                        if (!postSearchBindComplete)
                        {
                            ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Processing Pre-Search Request BindComplete ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                            bool sfaOnly = true;
                            // The service account name is passed here as both the user name and
                            // the DN, without going through ExtractUser.
                            if (!server._source.Validate(ldapConn, _serverparms.LdapGatewayServiceAccount, _serverparms.LdapGatewayServiceAccount, _serverparms.LdapGatewayServiceAccountPw, sfaOnly))
                            {
                                ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Processing Pre-Search Request Service Account Bind FAILED falling through ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                            }
                            else
                            {
                                ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Processing Pre-Search Request Service Account Bind worked ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                                postSearchBindComplete = true;
                            }
                        }
                        nonSearch = false;
                        //Search is a direct pass through
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Processing Search Request ({0}) into Gateway from app MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                        // Forwards the request's raw bytes. The third argument tells ldapConn
                        // whether the packet contains a search request, and the returned bytes are
                        // written back to the client unchanged.
                        byte[] resultBytes = ldapConn.Other(requestPacket.GetBytes(), requestPacket, Core.Utils.Any<LdapAttribute>(requestPacket.ChildAttributes, IsSearch));
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Processing Search Request ({0}) from Gateway back to app MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                        WriteAttributes(resultBytes, sslstream);
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Processing Search Request Complete ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                    }

                }
                ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClientSsl(TcpClient), Packet parse loop ended. nonSearch={0} isBound={1} (requestPacket!=null)={2}", nonSearch, postSearchBindComplete, requestPacket != null), _serverparms.Trace);
                // If the loop saw only binds, none of them succeeded, and a packet was parsed, the
                // client gets a CompareResponse with compareFalse under the last message ID. For
                // example, a single failed bind followed by an unbind reaches this point with
                // nonSearch true and the flag false.
                if (nonSearch && !postSearchBindComplete && requestPacket != null)
                {
                    ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) Sending final packet.", _serverparms.Trace);
                    // We give authentication failure signal
                    LdapPacket responsePacket = new LdapPacket(requestPacket.MessageId);
                    responsePacket.ChildAttributes.Add(new LdapResultAttribute(LdapOperation.CompareResponse, LdapResult.compareFalse, "", ""));
                    WriteAttributes(responsePacket, sslstream);
                    responsePacket.Dispose();
                }
            }
            catch (Exception err)
            {
                // Any error during the session is logged and swallowed, so the finally block still
                // runs and the caller sees no exception.
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClientSsl(TcpClient) error. exception: " + err.Message + " ", _serverparms.Trace);
            }
            finally
            {
                // Allways close the stream / connections to be certain we release all resources no matter what the LDAP client does.
                if (requestPacket != null) requestPacket.Dispose();
                // The client socket is closed before the upstream connection, and the last parsed
                // packet is disposed before both.
                client.Close();
                ldapConn.Close();
            }
        }

        /// <summary>
        /// Plain-TCP counterpart of HandleClientSsl with the same loop, bound-flag rules and
        /// end-of-session reply. Here there is no handshake, the client stream is obtained only
        /// after the upstream connection is opened, no read or write timeouts are set, and packets
        /// are not dumped inside the loop.
        /// </summary>
        public void HandleClient(TcpClient client, LdapServerParams options, Server server)
        {
            ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) started.....", _serverparms.Trace);
            // Created before the try block so the finally block can close it even if Connect or
            // GetStream throws.
            LdapConnectionDirect ldapConn = new LdapConnectionDirect();
            try
            {
                bool postSearchBindComplete = false;
                bool nonSearch = true;
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) refreshing configuration parameters.", _serverparms.Trace);
                options.Refresh(null);
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) getting LdapConnection()", _serverparms.Trace);
                // The return value of Connect is not kept, so the loop runs whatever the result.
                ldapConn.Connect(options.LdapEndPoint, options.LdapEndPointPort, options.LdapUseTls, options.Trace, options.TracePacket);
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) calling GetStream()", _serverparms.Trace);
                // The stream belongs to client, and closing client in the finally block releases
                // it.
                NetworkStream netstream = client.GetStream();
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) calling GetStream() completed.", _serverparms.Trace);

                long packetCnt = 0;
                // Holds the last parsed packet for the end-of-session check after the loop.
                LdapPacket requestPacket = null;
                while (LdapPacket.TryParsePacket(netstream, out requestPacket))
                {
                    packetCnt++;
                    ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), PacketParsed ({0}) ", packetCnt), _serverparms.Trace);
                    // An unbind or abandon stops the loop before anything is forwarded upstream.
                    if (Core.Utils.Any<LdapAttribute>(requestPacket.ChildAttributes, IsDisconnect))
                    {
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Abandon/Unbind Request received ({0}) ", packetCnt), _serverparms.Trace);
                        break;
                    }

                    if (Core.Utils.Any<LdapAttribute>(requestPacket.ChildAttributes, IsBind))
                    {
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Processing Bind Request ({0}) ", packetCnt), _serverparms.Trace);
                        // Each bind result replaces the bound flag.
                        postSearchBindComplete = HandleBindRequest(netstream, ldapConn, requestPacket, false);
                    }
                    else
                    {
                        // The fallback service-account validation runs with sfaOnly set; a failure
                        // is only logged and the request is still forwarded.
                        if (!postSearchBindComplete)
                        {
                            ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Processing Pre-Search Request BindComplete ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                            bool sfaOnly = true;
                            if (!server._source.Validate(ldapConn, _serverparms.LdapGatewayServiceAccount, _serverparms.LdapGatewayServiceAccount, _serverparms.LdapGatewayServiceAccountPw, sfaOnly))
                            {
                                ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Processing Pre-Search Request Service Account Bind FAILED falling through ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                            }
                            else
                            {
                                ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Processing Pre-Search Request Service Account Bind worked ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                                postSearchBindComplete = true;
                            }
                        }
                        nonSearch = false;
                        //Search is a direct pass through
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Processing Search Request ({0}) into Gateway from app MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                        // Relays the raw request upstream and writes the reply bytes back
                        // unchanged; the flag marks packets that contain a search request.
                        byte[] responseBytes = ldapConn.Other(requestPacket.GetBytes(), requestPacket, Core.Utils.Any<LdapAttribute>(requestPacket.ChildAttributes, IsSearch));
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Processing Search Request ({0}) from Gateway back to app MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                        WriteAttributes(responseBytes, netstream);
                        ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Processing Search Request Complete ({0}) and sent MessageId={1}", packetCnt, requestPacket.MessageId), _serverparms.Trace);
                    }

                }
                ServerRequestManagerLdapLib.Utils.WriteTraceFile(String.Format("HandleClient(TcpClient), Packet parse loop ended. nonSearch={0} isBound={1} (requestPacket!=null)={2}", nonSearch, postSearchBindComplete, requestPacket != null), _serverparms.Trace);
                // The same compare-false reply as in the TLS handler, sent when only unsuccessful
                // binds were seen.
                if (nonSearch && !postSearchBindComplete && requestPacket != null)
                {
                    ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) Sending final packet.",_serverparms.Trace);
                    LdapPacket responsePacket = new LdapPacket(requestPacket.MessageId);
                    responsePacket.ChildAttributes.Add(new LdapResultAttribute(LdapOperation.CompareResponse, LdapResult.compareFalse, "", ""));
                    WriteAttributes(responsePacket, netstream);
                    responsePacket.Dispose();
                }
                // The last packet is disposed here only when the loop and the reply finish without
                // an exception.
                if (requestPacket != null) requestPacket.Dispose();
            }
            catch (Exception err)
            {
                // Errors are logged and swallowed, so the caller never sees an exception from a
                // client session.
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) error. exception: " + err.Message + " ", _serverparms.Trace);
            }
            finally
            {

                // Allways close the stream / connections to be certain we release all resources no matter what the LDAP client does.
                ServerRequestManagerLdapLib.Utils.WriteTraceFile("HandleClient(TcpClient) ended.  Closing stream.", _serverparms.Trace);
                // The client socket is closed before the upstream connection, whatever happened
                // during the session.
                client.Close();
                if (ldapConn != null)
                    ldapConn.Close();
            }
        }
    }
}
