/*
 * Wraps System.DirectoryServices.Protocols for LDAP work. GetLdapConnection configures a
 * connection object, LdapBind authenticates on it with basic authentication, and LdapSearch sends
 * a search request over it. Errors these methods catch are reported through ref message and code
 * parameters rather than thrown, and each method uses its own code convention.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace ServerRequestManagerLdapLib
{
    public class LdapHelperFunctions
    {
        const int ldapErrorInvalidCredentials = 49;
        /// <summary>
        /// Returns null with ResultCode.Other and the exception text when the request throws;
        /// otherwise it returns the server's response and leaves returnCode at Success.
        /// </summary>
        public DirectoryResponse LdapSearch(LdapConnection conn,string userStoreDN,string filter,
            SearchScope scope,string []attributes, LdapServerParams options,ref string message, ref ResultCode returnCode)
        {
            returnCode = ResultCode.Success;
            message = string.Empty;
            SearchResponse response = null;
            try
            {
                SearchRequest searchRequest = new SearchRequest(userStoreDN, filter, scope, attributes);
                response = (SearchResponse)conn.SendRequest(searchRequest);
                if (response.ResultCode == ResultCode.Success)
                {
                    string foundUserDn = response.Entries[0].Attributes["DistinguishedName"][0].ToString();
                }
            }
            catch (Exception ex) {
                message = ex.Message;
                returnCode = ResultCode.Other;
            }
            return response;
        }
        public static LdapConnection GetLdapConnection(string domain, int port, bool useTls, ref string message, ref int returnCode)
        {
            try {
                // Creating the connection does not contact the server; the 35-second send timeout,
                // LDAP version 3 and TLS settings take effect when the connection is first used,
                // for example by Bind.
                var conn = new LdapConnection(new LdapDirectoryIdentifier(domain, port));
                var timeOut = new TimeSpan(0, 0, 35);
                // Activate the TLS
                conn.SessionOptions.SecureSocketLayer = useTls;
                conn.SessionOptions.SendTimeout = timeOut;
                conn.SessionOptions.ProtocolVersion = 3;
                // The server certificate is accepted only if X509Certificate2.Verify succeeds for
                // it, which builds and checks its chain on this machine.
                conn.SessionOptions.VerifyServerCertificate +=
                    (LdapConnection con, X509Certificate cer) => { return new X509Certificate2(cer).Verify(); };
                conn.AuthType = AuthType.Basic;
                returnCode = 0;
                return conn;
            }
            catch (LdapException exl) {
                message = $"LdapConnection Exception: Directory:{domain} UseTls:{useTls} Code:{exl.ErrorCode} Error:{exl.Message}";
                returnCode = exl.ErrorCode;
                message = exl.Message;
            }
            return null;
        }
        public static bool LdapBind(LdapConnection conn, string username, string password,
            LdapServerParams options,ref string message, ref int returnCode)
        {
            // Takes the directory type and the user base DN from the options.
            return LdapBind(conn, username, password, options.LdapTargetDirectory,options.LdapEndPointBaseDn, ref message,ref returnCode);
        }
        /// <summary>
        /// Return codes are 1 for a null connection or an empty user name or password, 0 on
        /// success, -1 for invalid credentials (LDAP result 49), and the exception's error code
        /// otherwise. The bind name is username plus a comma and the base DN, so "cn=bob" and
        /// "ou=people,dc=ex" give "cn=bob,ou=people,dc=ex".
        /// </summary>
        public static bool LdapBind(LdapConnection conn, string username, string password, 
            LdapServerParams.DirectoryType targetDirectory, string UserbaseDN, ref string message,ref int returnCode)
        {
            if (conn == null)
            {
                message = $"LdapBind() User:{username} LdapConnection=null";
                returnCode = 1;
                return false;
            }
            if(string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                message = $"LdapBind() User:{username} and/or password is not valid";
                returnCode = 1;
                return false;
            }
            string target = username;
            if (!string.IsNullOrEmpty(UserbaseDN))
            {
                target += "," + UserbaseDN;
            }
            
            try
            {
                NetworkCredential nc = new NetworkCredential(target, password);
                conn.Bind(nc);
                message = $"User:{username} OK";
                returnCode = 0;
                return true;
            }
            catch (LdapException ldapException)
            {
                if(ldapException.ErrorCode.Equals(ldapErrorInvalidCredentials))
                {
                    message = $"LdapBind() User:{target} and/or password is not valid";
                    returnCode = -1;
                    return false;
                }
                message = $"LdapBind() Exception: User:{target} Code:{ldapException.ErrorCode} Error:{ldapException.Message}";
                returnCode = ldapException.ErrorCode;
            }
            return false;
        }
        
    }
}
