using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;
using Libs.LDAP;
using SyleLioClientLibRest;
using static SyleLioClientLibRest.Constants;

namespace ServerRequestManagerLdapLib
{
    ///======================================================================================================
    /// <summary>
    /// This class provides the mehtods and management functions for PelreZa Authentication
    /// </summary>
    public class PelreZaDataModel : IDataSource, IGroup, IDataList, INamed
    {
        /// <summary>
        /// Lists of LDAP users and groups served by this data model
        /// </summary>
        internal List<IUserData> users;
        internal List<IGroup> groups;

        #region IDataStore Methods

        /// <summary>
        /// Get the Domain for this Model's LDAP Data Store
        /// </summary>
        public Domain Domain { get; protected set; }

        /// <summary>
        /// Gets a string representing this domain
        /// Implement INamed Members
        /// </summary>
        string INamed.Name
        {
            get { return Domain.NormalizedDC; }
        }

        /// <summary>
        /// Enumerate all users in this domain
        /// Implement IDataList Members
        /// </summary>
        IEnumerable<IUserData> IDataList.ListUsers()
        {
            return users;
        }

        /// <summary>
        /// Implement IDataList Members
        /// </summary>
        IEnumerable<IGroup> IDataList.ListGroups()
        {
            return groups;
        }

        /// <summary>
        /// Returns a string representation of this domain
        /// IGroup
        /// </summary>
        string IGroup.BuildCN()
        {
            return Domain.ToString();
        }
        #endregion IDataStore Methods
        #region PelreZa Methods//=======================================================================================

        private const int PushErrorTimedOut = 9111;
        private const int PushErrorPendingAuth = 9116;
        private const int PushErrorNetwork = 9999;
        private const int PushMethodOffset = 3;

        private int nMessageId;
        private AuthServerRestApi _api = null;
        /// <summary>
        /// Initialize the PelreZa API
        /// </summary>
        private AuthServerRestApi GetAuthServerApi(LdapServerParams options)
        {
            // The API client is created on the first call and kept afterwards. Later calls with
            // different options do not replace the stored key or URL.
            if (_api == null)
            {
                _api = new AuthServerRestApi(options.AuthServerKeyIdentifier, options.AuthServerKey, options.AuthServerUrl, false);
            }

            return _api;
        }

        /// <summary>
        /// Validate the first factor
        /// </summary>
        public bool ValidateFirstFactor(LdapConnectionDirect conn, string userName, string password, bool forceLdapBind, ref string message, ref int returnCode)
        {

            // With forceLdapBind set, an LDAP bind is used even when the target is Active
            // Directory or the cloud service.
            if (_options.LdapTargetDirectory == ServerRequestManagerLdapLib.LdapServerParams.DirectoryType.Ldap || forceLdapBind)
            {
                conn.Bind(userName, password, "", nMessageId, ref message, ref returnCode);
                Utils.WriteTraceFile(string.Format("PelreZaDataModel RemoteLdapBind()={0} Messageid={1} LdapMessage={2} LdapErrorCode={3}", returnCode == 0, nMessageId, message, returnCode), _options.Trace);
                // The LDAP message id goes up once per bind. The first bind uses zero.
                nMessageId++;
                return (returnCode == 0);
            }else if( _options.LdapTargetDirectory == LdapServerParams.DirectoryType.ActiveDirectory) {
                string errorMsg;
                bool ret = DomainAuthentication.AuthenticateUser(_options.ActiveDirectoryDomain, userName, password, out errorMsg);
                if (ret) { 
                    errorMsg = "Success";
                }
                Utils.WriteTraceFile(string.Format("PelreZaDataModel AD AuthenticateUser()={0} ErrorMsg={1}", ret, errorMsg), _options.Trace);
                return ret;
            }

            // This path serves the PelreZa and Local targets. It needs _api to have been
            // created through SetServerParams first.
            string newAccessToken = null;
            AdminRoleEnum role = default(AdminRoleEnum);
            bool ok = _api.ValidateUser(userName, password, ref newAccessToken, ref role);
            Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateUser()={0} ErrorMsg={1} ErrorCode={2}", ok, _api.ErrorMsg, _api.ErrorCode), _options.Trace);
            return ok;
        }

        /// <summary>
        /// Validate the second factor. Called internally from ValidatePelreZa
        /// </summary>
        public bool ValidateMFA(string userName, string otp)
        {
            /*
                NON-Strict mode:
                An application can call ValidateOTP without constraining the OTP validation to the mode the OTP was delivered. The application can simply send ‘blank’ in the mode field.
                If the application sends ‘blank’, as long as the OTP is valid (not invalid or expired), the ValidateOTP will pass
            */

            //Sanitize request
            ServerRequestManagerLdap.SendOtpDeliveryMethods sendMethod = GetSendAuthMethod(otp);
            // An unrecognised value comes back as None and falls through to OTP validation. Only a
            // recognised send or push command is checked against the allow flags.
            if (!IsSendAuthMethodAllowed(sendMethod) && sendMethod != ServerRequestManagerLdap.SendOtpDeliveryMethods.None)
            {
                Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() Autheniication Method Requested:{0} is not permitted.", sendMethod), true);
                return false;
            }

            /*
                No send command: validate the value as an OTP.
            */
            if (sendMethod == ServerRequestManagerLdap.SendOtpDeliveryMethods.None)
            {
                // An empty delivery mode asks the service to accept the code however it was
                // delivered, which is the non-strict mode described above.
                bool ret = _api.ValidateOtp(userName, otp, string.Empty);
                Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() ValidateOtp()={0} ErrorMsg={1} ErrorCode={2}", ret, _api.ErrorMsg, _api.ErrorCode), _options.Trace);
                return ret;
            }

            /*
                Now we allow Send OTP calls
            */
            int requestedAuthMethod = (int)sendMethod;

            // Only Sms, Email and Voice reach this branch as sends. Any other non-None value
            // returned by GetSendAuthMethod is treated as a push request.
            if (sendMethod == ServerRequestManagerLdap.SendOtpDeliveryMethods.Sms || sendMethod == ServerRequestManagerLdap.SendOtpDeliveryMethods.Email || sendMethod == ServerRequestManagerLdap.SendOtpDeliveryMethods.Voice)
            {
                Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() Sending Otp to:{0} Method:{1}", userName, (SendOtpDeliveryMethods)requestedAuthMethod), _options.Trace);
                _api.SendOtp(userName, (SendOtpDeliveryMethods)requestedAuthMethod, false);
                if (_api.ErrorCode == 0)
                {
                    Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() Sending Otp to:{0} Method:{1}. OK.", userName, (SendOtpDeliveryMethods)requestedAuthMethod), _options.Trace);
                }
                else
                {
                    Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() PelreZaDataModel ValidateMFA() Sending Otp to:{0} Method:{1}. FAILED. ErrorMsg={2} ErrorCode={3}", userName, (SendOtpDeliveryMethods)requestedAuthMethod, _api.ErrorMsg, _api.ErrorCode), _options.Trace);
                }
                // Sending a code never completes sign-in. The user has to authenticate again with
                // the code they receive, so this returns false even when the send succeeds.
                return false;
            }
            else
            {
                Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() Sending Push to:{0} Method:{1} Action:{2} RelyingParty:{3}", userName, (SendPushMessageDeliveryMethods)requestedAuthMethod, _options.Reason, _options.RelyingParty), _options.Trace);

                // Push methods follow the three OTP send methods in SendOtpDeliveryMethods, so
                // subtracting PushMethodOffset (3) maps them onto SendPushMessageDeliveryMethods.
                // SmsPushQuestion maps to 3 - 3 = 0. The log line above prints the value before
                // this shift.
                requestedAuthMethod = requestedAuthMethod - PushMethodOffset;
                string tokenId;
                _api.SendPushMessage(userName, (SendPushMessageDeliveryMethods)requestedAuthMethod, userName, userName, _options.AppName, _options.Reason, _options.RelyingParty, out tokenId);
                if (_api.ErrorCode != 0)
                {
                    Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() Sending Push to:{0} Method:{1} FAILED. ErrorMsg={2} ErrorCode={3}", userName, (SendPushMessageDeliveryMethods)requestedAuthMethod, _api.ErrorMsg, _api.ErrorCode), true);
                    return false;
                }

                string pushResultMessage;
                if (!WaitOnPush(_api, userName, tokenId, (SendPushMessageDeliveryMethods)requestedAuthMethod, out pushResultMessage))
                {
                    Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() WaitOnPush() for:{0} Method:{1} FAILED. Message={2} ", userName, (SendPushMessageDeliveryMethods)requestedAuthMethod, pushResultMessage), true);
                    return false;
                }
                else
                {
                    Utils.WriteTraceFile(string.Format("PelreZaDataModel ValidateMFA() WaitOnPush() Sending Push to:{0} Method:{1} OK.", userName, (SendPushMessageDeliveryMethods)requestedAuthMethod), true);
                }
                return true;
            }
        }

        bool allowSMS;
        bool allowEmail;
        bool allowCall;
        bool allowPushApp;
        bool allowPushSms;
        bool allowPushVoice;
        /// <summary>
        /// Validate the pelreZa authentication
        /// </summary>
        /// <param name="username">First Factor User</param>
        /// <param name="password">First Factor Password, optionally followed by a comma and the Second Factor OTP</param>
        public bool ValidatePelreZa(LdapConnectionDirect conn, string username, string usernameDN, string password, bool sfaOnly)
        {
            username = username.Trim();
            usernameDN = usernameDN.Trim();
            password = password.Trim();
            string message = string.Empty;
            int returnCode = 0;

            Utils.WriteTraceFile(string.Format("PelreZaDataModel Validate() username={0} usernameDN={1} sfaOnly={2}.", username, usernameDN, sfaOnly), _options.Trace);

            /*
             * if sfaOnly then we bind with the UserNameDN
             */
            if ((string.IsNullOrEmpty(usernameDN) & sfaOnly) || !sfaOnly && username.Length == 0)
            {
                Utils.WriteTraceFile("PelreZaDataModel Validate(" + username + ") FAILED. No username or usernameDN provided.", _options.Trace);

                return false;
            }

            if (string.IsNullOrEmpty(password))
            {
                Utils.WriteTraceFile("PelreZaDataModel Validate() FAILED. No password provided.", _options.Trace);
                return false;
            }

            bool byPassMfa = false;

            if (!sfaOnly)
            {
                Utils.WriteTraceFile("PelreZaDataModel Validate() Finding user=" + username + ".", _options.Trace);

                // The user must exist in the authentication service before the first factor is
                // checked. This lookup is skipped when sfaOnly is set.
                var user = _api.FindUser(username, false);
                if (user == null)
                {
                    Utils.WriteTraceFile(string.Format("PelreZaDataModel Validate() FindUser() username={0} FAILED. ErrorMsg={1} ErrorCode={2}", username, _api.ErrorMsg, _api.ErrorCode), _options.Trace);
                    return false;
                }
                else
                {
                    byPassMfa = user.BypassMFA;
                    Utils.WriteTraceFile(string.Format("PelreZaDataModel Validate() FindUser() {0} Ok. sfaOnly={1} PinResetMode ={2} byPassMfa={3}", username, sfaOnly, user.PasswordReset, user.BypassMFA), true);
                }
            }

            string otp = string.Empty;
            if (!sfaOnly && !byPassMfa)
            {
                /*
                    This code checks for <pasword>,<otp> and splits them into two separate variables.
                */
                var userPassword = password.Split(',');

                // With no comma the OTP is empty, and ValidateMFA then validates an empty code. The
                // OTP follows the last comma, so the password itself may hold commas.
                if (userPassword.Length >= 2)
                {
                    password = string.Join(",", userPassword, 0, userPassword.Length - 1).Trim();
                    otp = userPassword[userPassword.Length - 1].Trim();
                }
            }


            if (_options.LdapTargetDirectory == LdapServerParams.DirectoryType.Ldap)
            {
            
                // forceLdapBind receives sfaOnly, so in sfaOnly mode ValidateFirstFactor binds
                // over LDAP whatever the configured target directory is.
                if (!ValidateFirstFactor(conn, usernameDN, password, sfaOnly, ref message, ref returnCode))//Username is always DN if Ldap
                {
                    return false;
                }
                Utils.WriteTraceFile("PelreZaDataModel ValidateFirstFactor() OK usernameDN=" + usernameDN, _options.Trace);
            }
            else
            {
                // In sfaOnly mode the forced LDAP bind needs the DN, as above.
                if (!ValidateFirstFactor(conn, sfaOnly ? usernameDN : username, password, sfaOnly, ref message, ref returnCode))
                {
                    return false;
                }
                Utils.WriteTraceFile("PelreZaDataModel ValidateFirstFactor() OK usernameDN=" + username, _options.Trace);
            }


            /*
             * Is the User allowed to bypass TFA? If yes then let them in.
             */
            if (byPassMfa || sfaOnly)
            {
                Utils.WriteTraceFile("PelreZaDataModel ValidateFirstFactor() Bypassing ValidateMFA(). byPassMfa=true or sfaOnly=true. Let them in.", _options.Trace);
                return true;
            }
            // The allow flags are reloaded from the current options just before ValidateMFA reads
            // them. This keeps them in step with the last settings applied through
            // SetServerParams.
            SetDefaultAuthMethods(_options);
            // The code is masked in full, so the trace line shows only its length.
            Utils.WriteTraceFile("PelreZaDataModel ValidateFirstFactor() Calling ValidateMFA() OTP=" + Utils.Mask(otp, 0, '*') + ".", _options.Trace);
            return ValidateMFA(username, otp);
        }

        LdapServerParams _options;

        /// <summary>
        /// Validate the pelreZa authentication
        /// </summary>
        /// <param name="UserName">First Factor User</param>
        /// <param name="UserNameDN">First Factor DN</param>
        /// <param name="Password">First Factor Password or Second Factor OTP</param>
        public bool Validate(LdapConnectionDirect conn, string UserName, string UserNameDN, string Password, bool sfaOnly = false)
        {
            Utils.WriteTraceFile("PelreZaDataModel Validate(" + UserName + ") started.....", _options.Trace);
            return ValidatePelreZa(conn, UserName, UserNameDN, Password, sfaOnly);
        }

        private static ServerRequestManagerLdap.SendOtpDeliveryMethods GetSendAuthMethod(string requestIn)
        {
            /*
            Send SMS:                 'S', '0', 'SendSMS'
            Send Email:               'M', '1', 'SendEmail'
            Send Voice:               'V', '2', 'SendVoice'
            Push SMS:                 'P', '3', 'PushSMS' or '??'
            Push App Question:        'Q', '5', 'PushAppQuestion', 'PushApp' or '?'
            Push Voice:               'O', '7', 'PushVoice' or '#'

            This code sanitizes the user command into one of the commands above. Anything else returns None.
             */
            ServerRequestManagerLdap.SendOtpDeliveryMethods requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.None;
            // Matching ignores case, so "sendsms", "s" and "S" give the same result. Comparisons
            // are exact, so a value with surrounding spaces maps to None.
            string requestUpper = requestIn.ToUpper();
            /*
             * SEND_SMS
             */

            if (requestUpper.Equals("SENDSMS") || requestUpper.Equals("S") || requestUpper.Equals("0"))
            {
                requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.Sms;

            }//End SMS              
             /*
              * SEND_EMAIL
              */
            else if (requestUpper.Equals("SENDEMAIL") || requestUpper.Equals("M") || requestUpper.Equals("1"))
            {
                requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.Email;
            }
            /*
             * SEND_VOICE
             */
            else if (requestUpper.Equals("SENDVOICE") || requestUpper.Equals("V") || requestUpper.Equals("2"))
            {
                requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.Voice;
            }
            /*
             * SMS_Push
             */
            else if (requestUpper.Equals("PUSHSMS") || requestUpper.Equals("??") || requestUpper.Equals("P") || requestUpper.Equals("3"))
            {
                requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.SmsPushQuestion;
            }
            /*
             * App_Push
             */
            else if (requestUpper.Equals("PUSHAPPQUESTION") || requestUpper.Equals("?") || requestUpper.Equals("Q") || requestUpper.Equals("5") || requestUpper.Equals("PUSHAPP"))
            {
                requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.PushAppQuestion;
            }
            /*
             * PushVoice
             */
            else if (requestUpper.Equals("PUSHVOICE") || requestUpper.Equals("#") || requestUpper.Equals("O") || requestUpper.Equals("7"))
            {
                requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.PushVoice;
            }
            else
            {
                requestedAuthMethod = ServerRequestManagerLdap.SendOtpDeliveryMethods.None;// Not set             
            }
            /*
             * If the api type call is not found or don't match then we've addressed all possible call methods and return
             */
            return requestedAuthMethod;

        }
        private bool IsSendAuthMethodAllowed(ServerRequestManagerLdap.SendOtpDeliveryMethods sm)
        {

            bool ret = false;
            switch (sm)
            {
                case ServerRequestManagerLdap.SendOtpDeliveryMethods.Sms:
                    ret = allowSMS;
                    break;
                case ServerRequestManagerLdap.SendOtpDeliveryMethods.Voice:
                    ret = allowCall;
                    break;
                case ServerRequestManagerLdap.SendOtpDeliveryMethods.Email:
                    ret = allowEmail;
                    break;
                case ServerRequestManagerLdap.SendOtpDeliveryMethods.PushAppQuestion:
                    ret = allowPushApp;
                    break;
                case ServerRequestManagerLdap.SendOtpDeliveryMethods.SmsPushQuestion:
                    ret = allowPushSms;
                    break;
                case ServerRequestManagerLdap.SendOtpDeliveryMethods.PushVoice:
                    ret = allowPushVoice;
                    break;
                // None and any unlisted method are never allowed.
                default:
                    break;

            }
            return ret;
        }

        private void SetDefaultAuthMethods(LdapServerParams options)
        {
            allowSMS = options.AllowSms;
            allowEmail = options.AllowEmail;
            allowCall = options.AllowCall;
            allowPushApp = options.AllowPushApp;
            allowPushSms = options.AllowPushSms;
            allowPushVoice = options.AllowPushAppVoice;
        }

        /// <summary>
        /// Nothing in this class clears this flag, so it stays true.
        /// </summary>
        bool allowOtp = true;

        /// <summary>
        /// Poll the push request until it is approved, rejected or expired
        /// </summary>
        private bool WaitOnPush(AuthServerRestApi svc, string userName, string pushToken, SendPushMessageDeliveryMethods del, out string message)
        {
            message = string.Empty;
            // This loop has no deadline of its own. It ends only on success or when the service
            // returns a code other than PushErrorPendingAuth, so the service's expiry response
            // (PushErrorTimedOut) is what bounds the wait.
            while (true)
            {
                Utils.WriteTraceFile("WaitOnPush() user=" + userName + " Calling ValidateJsonOtp(" + pushToken + ")", _options.Trace);
                // For a push request the token id takes the place of the OTP. A null mode is
                // passed here, where the plain OTP path passes an empty string.
                var valOtp = svc.ValidateOtp(userName, pushToken, null);
                Utils.WriteTraceFile(string.Format("WaitOnPush() user={0} Calling ValidateJsonOtp({1}) Response valOtp={2} errorCode={3} errorMessage={4} ", userName, pushToken, valOtp, svc.ErrorCode, svc.ErrorMsg), _options.Trace);

                //
                // Quit the wait if it is the success case or there is no point in continuing, e.g. the request expired.
                // A pending request keeps the wait going since the push message has not been answered yet.
                //
                if (svc.ErrorCode == 0)
                {
                    return true;
                }
                else if (svc.ErrorCode == PushErrorTimedOut)
                {
                    message = del == SendPushMessageDeliveryMethods.Voice ? "Voice authentication expired. Try sending again." : "Push authentication expired. Try sending again.";
                    break;
                }
                else if (svc.ErrorCode == PushErrorPendingAuth)
                {
                    message = "Push authentication has not been approved yet.";
                    // The request is still pending, so the loop polls again one second later. Each
                    // pending response costs one call to the service plus a one-second sleep on
                    // this thread.
                    System.Threading.Thread.Sleep(1000);
                }
                else if (svc.ErrorCode == PushErrorNetwork)
                {
                    message ="WaitOnPush() NetworkError";
                    break;
                }
                else
                {
                    message = del == SendPushMessageDeliveryMethods.Voice ? string.Format("Voice authentication failed. Code={0}", svc.ErrorCode) : string.Format("Push authentication failed. Code={0}", svc.ErrorCode);
                    break;
                }
            }
            Utils.WriteTraceFile(string.Format("WaitOnPush() user={0} waiting on response has completed. errorCode={1} errorMsg={2}", userName, svc.ErrorCode, svc.ErrorMsg), _options.Trace);
            return false;
        }


        private bool IsOtpAuthMethodAllowed()
        {
            return allowOtp;
        }

        /// <summary>
        /// Set the Server Params
        /// </summary>
        public void SetServerParams(LdapServerParams options)
        {
            this._options = options;

            //Get an API handle
            GetAuthServerApi(options);
        }



        #endregion PelreZa Methods
        /// <summary>
        /// Data model constructor
        /// </summary>
        public PelreZaDataModel()
        {
            //Initialize Domain
            Domain = new Domain(this)
            {
                Company = new Company
                {
                    Name = "",
                    Phone = "",
                    Country = "",
                    State = "",
                    City = "",
                    PostCode = "",
                    Address = ""
                },
                DomainCommon = "Com"

            };
        }
    }//End data model


}//End namespace
