using System;
using System.Runtime.InteropServices;

namespace ServerRequestManagerLdapLib
{
    public class DomainAuthentication
    {
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NETWORK = 3;

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(
        string pszUsername,
        string pszDomain,
        string pszPassword,
         int dwLogonType,
         int dwLogonProvider,
         ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);

        public static bool AuthenticateUser(string domainuser, string password, out string errorMsg)
        {
            // In this format it needs the domain and user account split.
            string domain;
            string user;
            Utils.SplitDomain(domainuser, out domain, out user);
            return AuthenticateUser(domain, user, password, out errorMsg);
        }
        
        public static bool AuthenticateUser(string domain, string user, string password, out string errorMsg)
        {
            // Invalid credentials will return:
            // error code 1326 - Logon failure: the user name or password is incorrect.
            IntPtr token = IntPtr.Zero;
            errorMsg = string.Empty;
            bool returnValue = false;
            try
            {
                // An empty or null domain is replaced with the local machine name, so the account
                // is checked against local accounts.
                if(string.IsNullOrEmpty(domain))
                {
                    domain = Environment.MachineName;
                }
                // A network logon only validates the credentials; the token it returns is not used
                // for impersonation and is released in the finally block.
                returnValue=LogonUser(
                    user,
                    domain,
                    password,
                    LOGON32_LOGON_NETWORK,
                    LOGON32_PROVIDER_DEFAULT,
                    ref token);
                if (!returnValue)
                {
                    // GetLastWin32Error is meaningful only because the import sets SetLastError =
                    // true, and it must be read right after the failing call, before another API
                    // call overwrites it.
                    errorMsg = "Error logging in user, error code: " + Marshal.GetLastWin32Error();
                }
            }
            catch (Exception ex)
            {
                errorMsg = "Exception impersonating user: " + ex.Message;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
            return returnValue;
        }
    }
}
