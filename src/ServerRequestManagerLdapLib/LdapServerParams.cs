using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.IO;


// This file manages the configuration file ldap.conf and all server paramters 
// read by the LDAP server
namespace ServerRequestManagerLdapLib
{
    /// <summary>
    /// This class contains all server related context. Gateway can connect to PelreZa or an AD Domain Server
    /// </summary>
    public class LdapServerParams
    {

        /// <summary>
        /// Indicates the target directory for username/password authentication. Options are PelreZa, ActiveDirectory, Ldap
        /// </summary>
        public enum DirectoryType : int
        {
            /// <summary>
            /// The target directory is PelreZa
            /// </summary>
            PelreZa = 0,
            /// <summary>
            /// The target directory Active Directory.
            /// </summary>
            ActiveDirectory = 1,
            
            /// <summary>
            /// The target directory is Ldap
            /// </summary>
            Ldap = 2,
            /// <summary>
            /// The target directory is the local Data Model
            /// </summary>
            Local = 3
        }

        /// <summary>
        /// Indicates the target directory for username/password authentication
        /// </summary>
        public DirectoryType LdapTargetDirectory { get; private set; }
        /// <summary>
        /// The backing store for outside access
        /// </summary>
        private string _configFilePath;

        /// <summary>
        /// The backing store for outside access
        /// </summary>
        private short _traceLevel;

        /// <summary>
        /// Default constructor. The target directory defaults to Active Directory
        /// </summary>
        public LdapServerParams()
        {
            // This default applies only until Refresh loads a file. Refresh always sets the
            // target, falling back to Ldap.
            LdapTargetDirectory = DirectoryType.ActiveDirectory;
        }

        /// <summary>
        /// Normalized Config File Path Name. Only the Gateway Server should call this
        /// </summary>
        string getCurrentPath()
        {

            var codeBase = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(codeBase);
        }



        readonly object _getServerParamsLock = new object();

        /// <summary>
        /// The initial date is earlier than any real file's write time, so the first Refresh always
        /// loads the settings.
        /// </summary>
        DateTime _configFileLastModifiedDate = DateTime.Parse("01/01/2000");//To Cause first time load


        /// <summary>
        /// Refresh the parameters if the file has changed since last load
        /// </summary>
        public bool Refresh(string configFilePath = null)
        {
            // The lock serialises reloads. Readers of the properties do not take it and can see a
            // reload that is only half finished.
            lock (_getServerParamsLock)
            {
                if (string.IsNullOrEmpty(configFilePath))
                {
                    _configFilePath = getCurrentPath();
                    _configFilePath += "\\";
                    _configFilePath += "ldap.conf";
                    if (!File.Exists(_configFilePath)) //Fall back to the common application data folder
                    {
                        // When no path is given, the first choice is ldap.conf next to the
                        // executing assembly. If that file is absent, the file under the common
                        // application data folder is used.
                        _configFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SyleLio\ldap.conf");
                        if (!File.Exists(_configFilePath))
                        {
                            Utils.WriteLogEntry(Utils.GetEventSourceName(), "Cannot find config file:" + _configFilePath, System.Diagnostics.EventLogEntryType.Error, 2, 1);
                            return false;
                        }
                    }
                }
                else
                {
                    _configFilePath = configFilePath;
                }

                Utils.WriteLogEntry(Utils.GetEventSourceName(), "Using config file:" + _configFilePath, System.Diagnostics.EventLogEntryType.Error, 2, 1);

                DateTime lastWriteTime = System.IO.File.GetLastWriteTime(_configFilePath);

                // The file is reloaded only when its write time is later than the time cached at
                // the last load. An unchanged file returns true without touching any property.
                if (_configFileLastModifiedDate >= lastWriteTime)
                {
                    return true;
                }

                Utils.WriteTraceFile(string.Format("ServerParameters: Loading Settings. ConfigFile={0}, CachedConfigFileDate={1}, LastModifiedConfigFileDate={2}", _configFilePath, _configFileLastModifiedDate, lastWriteTime) + " Refreshing server ldap.config.", true);
                Utils.WriteLogEntry(Utils.GetEventSourceName(), "Reloading system parameters from config file:" + _configFilePath, System.Diagnostics.EventLogEntryType.Error, 2, 1);
        
                PropertyFile propFile = new PropertyFile(_configFilePath);

                string sStr = propFile.Get("TraceLevel", "0");
                _traceLevel = Utils.StringToShort(sStr);

                
                AuthServerUrl = propFile.Get("AuthServerURL", "sandbox").Trim();
                AuthServerKeyIdentifier = propFile.Get("AuthServerKeyIdentifier", "null").Trim();
                AuthServerKey = propFile.Get("AuthServerKey", "null").Trim();

                // LdapEndPoint and the related values are read further down, so this line logs the
                // values from the previous load, or the defaults on the first load.
                Utils.WriteTraceFile(string.Format("ServerParameters: LdapEndpoint={0}, Port={1}, SendTimeoutSeconds={2}, SendTimeoutSeconds={3}, Admin DN=[{4}] UseTls={5}", LdapEndPoint, LdapEndPointPort, LdapEndPointSendTimeoutSeconds, LdapEndPointReceiveTimeoutSeconds, LdapEndPointBaseDn, LdapUseTls), true);

                // Each allow flag is on only when the value is exactly "1". Any other value,
                // including "true", leaves it off.
                AllowSms = propFile.Get("AllowSMS", "0").Equals("1");
                AllowEmail = propFile.Get("AllowEmail", "0").Equals("1");
                AllowCall = propFile.Get("AllowCall", "0").Equals("1");

                Utils.WriteTraceFile(string.Format("ServerParameters: Send Otp Options:  AllowSms={0}, AllowEmail={1}, AllowCall={2}", AllowSms, AllowEmail, AllowCall), true);
                
                AllowPushSms = propFile.Get("AllowPushSMS", "0").Equals("1");
                AllowPushApp = propFile.Get("AllowPushApp", "0").Equals("1");
                // The AllowPushVoice key fills AllowPushAppVoice, which PelreZaDataModel uses
                // for PushVoice requests.
                AllowPushAppVoice = propFile.Get("AllowPushVoice", "0").Equals("1");

                Utils.WriteTraceFile(string.Format("ServerParameters: Push Options:  AllowPushSms={0}, AllowPushApp={1}, AllowPushAppVoice={2}", AllowPushSms, AllowPushApp, AllowPushAppVoice), true);

                AppName = propFile.Get("PushAppName", "Ldap");
                Reason = propFile.Get("PushAuthnReason", "Login");
                RelyingParty = propFile.Get("RelyingPartyUrl", "");

                Utils.WriteTraceFile("ServerParameters: Push Settings:  AppName="+AppName+", PushReason=" + Reason + ", PushRelyingParty=" + RelyingParty, true);



                sStr = propFile.Get("LdapGatewayPort", "389");
                LdapGatewayPort = Utils.StringToInt(sStr);
                LdapGatewayEndPoint = propFile.Get("LdapGatewayEndPoint", "");

                Utils.WriteTraceFile(string.Format("ServerParameters: Gateway Server Settings:  LdapGatewayPort={0}, LdapGatewayEndPoint={1}", LdapGatewayPort, LdapGatewayEndPoint), true);


                LdapGatewayServiceAccount = propFile.Get("LdapGatewayServiceAccount", "").Trim();
                LdapGatewayServiceAccountPw = propFile.Get("LdapGatewayServiceAccountPw", "").Trim();

                Utils.WriteTraceFile("ServerParameters: Gateway Server Service Account:  LdapGatewayServiceAccount=" + LdapGatewayServiceAccount + ", LdapGatewayServiceAccountPw=" + Utils.Mask(LdapGatewayServiceAccountPw, 0, '*'), true);

                if(LdapGatewayServiceAccount.Length == 0)
                {
                    Utils.WriteTraceFile("ServerParameters: Gateway Server Service Account:  ERROR. LdapGatewayServiceAccount is not specified in the configuration file. The system will not operate correctly. ", true);
                }
                SSLCertificateThumbprint = propFile.Get("LdapGatewaySslCertificateThumbprint","");
                SSLCertificatePfxPw = propFile.Get("LdapGatewaySslCertificatePfxPw", "");
                SSLCertificatePfxPath = propFile.Get("LdapGatewaySslCertificatePfxPath", "");

                // When both are set, a PFX path wins over a thumbprint. A certificate that cannot
                // be loaded fails the whole load, so no connection is served without it or with
                // one from an earlier load.
                if (!string.IsNullOrEmpty(SSLCertificatePfxPath)) //Specifed Path to PFX takes precedence over thumprrint
                {
                    Utils.WriteTraceFile("ServerParameters: Loading certificate=" + SSLCertificatePfxPath + "...", true);
                    try
                    {
                        SslX509Certificate = new X509Certificate2(SSLCertificatePfxPath, SSLCertificatePfxPw);
                        Utils.WriteTraceFile("ServerParameters: Certificate=" + SSLCertificatePfxPath + " has been loaded. Subject=" + this.SslX509Certificate.Subject, true);
                    }
                    catch (Exception ex)
                    {
                        Utils.WriteTraceFile("ServerParameters: Error loading certificate=" + SSLCertificatePfxPath + ". verify that LdapGatewaySslCertificatePfxPw has been specified and is correct. Error=" + ex.Message, true);
                        return false;
                    }
                }
                else if(!string.IsNullOrEmpty(SSLCertificateThumbprint)) //Specifed Thumbprint 
                {
                    try
                    {
                        SSLCertificateThumbprint = SSLCertificateThumbprint.ToUpper();
                        SslX509Certificate = CertificateHelpers.GetX509CertificateFromLocalMachineStorebyThumbprint(SSLCertificateThumbprint);
                        Utils.WriteTraceFile("ServerParameters: Certificate=" + SSLCertificateThumbprint.ToUpper() + " has been loaded. Subject=" + this.SslX509Certificate.Subject, true);
                    }
                    catch (Exception ex)
                    {
                        Utils.WriteTraceFile("ServerParameters: Error loading certificate=" + SSLCertificateThumbprint + ". Verify that LdapGatewaySslCertificatePfxPw has been specified and is correct. Error=" + ex.Message, true);
                        return false;
                    }
                }

                if (SslX509Certificate != null)
                {
                    Utils.WriteTraceFile("ServerParameters: SslX509Certificate has been initialized and inbound requests will require Tls. Certificate=" + SslX509Certificate.Subject + ".", true);
                }
               

                //Enable more fine grained tracing
                
                string sTracingLevel = "NO tracing";
                if (_traceLevel == 1)
                {
                    sTracingLevel = "Tracing On - NO packet capture";
                }
                else if (_traceLevel == 2)
                {
                    sTracingLevel = "Tracing On - WITH packet capture";
                }



       


                // Half of the key is masked when logged. For example, a 64-character key masks 32
                // characters. An empty key masks 100.
                int keyLen = 100;
                if (!string.IsNullOrEmpty(AuthServerKey) && (AuthServerKey.Length > 0))
                {
                    keyLen = AuthServerKey.Length / 2;
                }

                Utils.WriteTraceFile(string.Format("ServerParameters: Listening on Port={0}, ServerEndpoint={1}, ServerKeyIdentifier={2}, ServerKey={3}, TracingLevel={4}", LdapGatewayPort, AuthServerUrl, AuthServerKeyIdentifier, Utils.Mask(AuthServerKey, keyLen, '*'), sTracingLevel), true);
                LdapUseTls = true; //Default is true.

                sStr = propFile.Get("LdapUseTls", "TRUE");
                if (!string.IsNullOrEmpty(sStr))
                {
                    // Only "0" or "false", in any case, turns TLS off. Every other value,
                    // including "no", leaves it on.
                    LdapUseTls = ((sStr.Equals("0") || sStr.ToUpper().Equals("FALSE")) == false);
                }


                sStr = propFile.Get("LdapTargetDirectory", "");
                try
                {
                    // Enum.Parse here is case-sensitive and also accepts numbers, so "2" selects
                    // Ldap. A missing or unknown value falls back to Ldap, not to the
                    // constructor's ActiveDirectory.
                    LdapTargetDirectory = (DirectoryType)Enum.Parse(typeof(DirectoryType), sStr);
                }
                catch (Exception)
                {
                    Utils.WriteTraceFile("ServerParameters: LdapTargetDirectoryType=" + sStr + " is invalid or not specified. Values are ActiveDirectory, Ldap, or PelreZa. Defaulting to Ldap", true);
                    LdapTargetDirectory = DirectoryType.Ldap;
                }
                
                /*
                 * Get Active Directory/Ldap Params #ActiveDirectoryDomain
                 */
                if (LdapTargetDirectory == DirectoryType.ActiveDirectory)
                {
                    // The domain is read only for the ActiveDirectory target. If it is left empty,
                    // the default "." or the previous value is kept.
                    sStr = propFile.Get("ActiveDirectoryDomain", "");
                    if(string.IsNullOrEmpty(sStr))
                    {
                        Utils.WriteTraceFile(string.Format("ServerParameters: LdapTargetDirectoryType={0} and you did not specify the ActiveDirectoryDomain parameter. Authentication will most likely fail until you correct this.", LdapTargetDirectory), true); 
                    }
                    else
                    {
                        ActiveDirectoryDomain = sStr;
                    }

                    Utils.WriteTraceFile(string.Format("ServerParameters: Target Directory: Directory={0}, ActiveDirectoryEndpoint={1}", LdapTargetDirectory, ActiveDirectoryDomain), true);
                  
                }
                /*
                 * Get LDAP Params DemoLdapUserName
                 */
                LdapEndPoint = propFile.Get("LdapEndPoint", "");

                // The default port depends on LdapUseTls, so TLS has to be parsed before this
                // line: 636 with TLS, 389 without.
                sStr = propFile.Get("LdapEndPointPort", LdapUseTls ? "636" : "389");
                LdapEndPointPort = Utils.StringToInt(sStr);

                LdapEndPoint = propFile.Get("LdapEndPoint", "");
                LdapEndPointBaseDn = propFile.Get("LdapBaseDn", "");
                

                sStr = propFile.Get("LdapReceiveTimeoutSeconds","10");
                LdapEndPointReceiveTimeoutSeconds = Utils.StringToInt(sStr);
                // StringToInt seems to signal bad input with -1, which falls back to 10 seconds.
                // Zero is kept and means no timeout.
                if (LdapEndPointReceiveTimeoutSeconds == -1)
                {
                    Utils.WriteTraceFile("ServerParameters: LdapReceiveTimeoutSeconds=" + sStr + " is invalid. Value must be numeric. A value of zero means no timeout. Defaulting to 10 seconds.", true);
                    LdapEndPointReceiveTimeoutSeconds = 10;
                }


                
                sStr = propFile.Get("LdapSendTimeoutSeconds", "10");
                LdapEndPointSendTimeoutSeconds = Utils.StringToInt(sStr);
                if (LdapEndPointSendTimeoutSeconds == -1)
                {
                    Utils.WriteTraceFile("ServerParameters: LdapSendTimeoutSeconds=" + sStr + " is invalid. Value must be numeric. A value of zero means no timeout. Defaulting to 10 seconds.", true);
                    LdapEndPointSendTimeoutSeconds = 10;
                }

                Utils.WriteTraceFile(string.Format("ServerParameters: Target Directory: Directory={0}, LdapEndpoint={1}, Port={2}, SendTimeoutSeconds={3}, SendTimeoutSeconds={4}, Admin DN=[{5}] UseTls={6}", LdapTargetDirectory, LdapEndPoint, LdapEndPointPort, LdapEndPointSendTimeoutSeconds, LdapEndPointReceiveTimeoutSeconds, LdapEndPointBaseDn, LdapUseTls), true);

                DemoLdapUserName = propFile.Get("LdapDemoUsername", "");

                // The timestamp is recorded once parsing has finished. A load that throws or fails
                // partway through is retried at the next call.
                _configFileLastModifiedDate = lastWriteTime;

                return true;

            }//End Lock
        }//End Refresh


        /// <summary>
        /// The PelreZa Server URL
        /// </summary>
        public string AuthServerUrl { get; private set; } = string.Empty;

        /// <summary>
        /// The PelreZa Authenticator Key Identifier
        /// </summary>
        public string AuthServerKeyIdentifier { get; private set; } = string.Empty;

        /// <summary>
        /// The PelreZa Authenticator Key in hex
        /// </summary>
        public string AuthServerKey { get; private set; } = string.Empty;

        /// <summary>
        /// The SSL Cerrificate Pfx path used by Ldap Gateway
        /// </summary>
        public string SSLCertificatePfxPath { get; private set; } = string.Empty;

        /// <summary>
        /// The SSL Cerrificate Pfx Password used by Ldap Gateway
        /// </summary>
        public string SSLCertificatePfxPw { get; private set; } = string.Empty;

        /// <summary>
        /// The SSL Cerrificate thumbprint used by Ldap Gateway
        /// </summary>
        public string SSLCertificateThumbprint { get; private set; } = string.Empty;


        /// <summary>
        /// PelreZa application name sent with push requests
        /// </summary>
        public string AppName { get; private set; } = string.Empty;

        /// <summary>
        /// Push Reason. This allows an application to determine if this push is a login or verification
        /// </summary>
        public string Reason { get; private set; } = string.Empty;

        /// <summary>
        /// Relying Party URL
        /// </summary>
        public string RelyingParty { get; private set; } = string.Empty;

        /// <summary>
        /// SufePassId Support Link
        /// </summary>
        public string SupportLink { get; private set; } = string.Empty;

        /// <summary>
        /// LDAP Server listens on this port. Default is 389
        /// </summary>
        public int LdapGatewayPort { get; private set; } = 389;

         /// <summary>
         /// IP address to bind LDAP service.
         /// </summary>
        public string LdapGatewayEndPoint { get; private set; } = string.Empty;


        public string LdapGatewayServiceAccount { get; private set; } = string.Empty;


        public string LdapGatewayServiceAccountPw { get; private set; } = string.Empty;

        /// <summary>
        /// The Ldap Endpoint Port; Only if LdapTargetDirectory = DirectoryType.Ldap
        /// </summary>
        public int LdapEndPointPort { get; private set; } = 389;
       
        /// <summary>
        /// Indicates use a Tls Vonnection to Ldap End Point;Only if LdapTargetDirectory = DirectoryType.Ldap
        /// </summary>
        public bool LdapUseTls { get; private set; } = true;

        /// <summary>
        /// The Ldap Endpoint Ip Address or hostname; Only if LdapTargetDirectory = DirectoryType.Ldap
        /// </summary>
        public string LdapEndPoint { get; private set; } = string.Empty;


        /// <summary>
        /// The Ldap Endpoint Send TimeoutSeconds; Only if LdapTargetDirectory = DirectoryType.Ldap
        /// </summary>
        public int LdapEndPointSendTimeoutSeconds { get; private set; } = 10;


        /// <summary>
        /// The Ldap Endpoint Receive TimeoutSeconds; Only if LdapTargetDirectory = DirectoryType.Ldap
        /// </summary>
        public int LdapEndPointReceiveTimeoutSeconds { get; private set; } = 10;


        /// <summary>
        /// The Ldap Endpoint User Base DN
        /// </summary>
        public string LdapEndPointBaseDn { get; private set; } = string.Empty;

        /// <summary>
        /// Active Directory Domain
        /// </summary>
        public string ActiveDirectoryDomain { get; private set; } = ".";

        /// <summary>
        /// User Name to Use with Ldap Gateway
        /// </summary>
        public string DemoLdapUserName { get; private set; } = "";


                /// <summary>
        /// The SSL X509 Certificate PFX
        /// </summary>
        public X509Certificate SslX509Certificate { get; private set; }

        public bool AllowSms { get; private set; }
        public bool AllowEmail { get; private set; }
        public bool AllowCall { get; private set; }
        public bool AllowPushSms { get; private set; }
        public bool AllowPushAppFidoU2F { get; private set; }
        public bool AllowPushApp { get; private set; }
        public bool AllowPushAppOtp { get; private set; }
        public bool AllowPushAppVoice { get; private set; }
        
        public bool Trace
        {
            get
            {
                // Trace is on for levels 1 and 2, and packet capture only for level 2. Any other
                // level turns both off.
                return ((_traceLevel == 1) || (_traceLevel == 2));
            }
        }
        public bool TracePacket
        {
            get
            {
                return (_traceLevel == 2);
            }
        }
    }//End LdapServerParams
}
