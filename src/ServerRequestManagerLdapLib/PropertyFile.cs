/*
 * Holds key=value settings in a dictionary, filled from a text file or a stream and written back
 * to a file. Both loaders skip blank lines, lines whose first character is ;, # or ', and lines
 * without =. They split at the first =, trim key and value, drop one pair of matching outer
 * quotes, and keep the first value when a key repeats. Get and Set touch only the dictionary, so a
 * change reaches disk only through Save. The file name given to Reload or Save(string) is the one
 * that Save() and Reload() reuse.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ServerRequestManagerLdapLib
{
    public class PropertyFile
    {
        public const string SyleLioKeyAuthServerUrl = "AuthServerURL";
        public const string SyleLioEncryptionSignature = "EncryptionSignature";
        public const string SyleLioSessionSeconds = "SessionSeconds";
        public const string SyleLioKeyAuthServerKeyIdentifier = "AuthServerKeyIdentifier";
        public const string SyleLioKeyAuthServerKey = "AuthServerKey";
        public const string SyleLioKeyTraceFilePath = "TraceFilePath";
        public const string SyleLioKeyTraceLevel = "TraceLevel";
        public const string SyleLioKeyAutoAuthMethod = "AutoAuthMethod";
        public const string SyleLioKeyPushAppName = "PushAppName";
        public const string SyleLioKeyPushReason = "PushAuthnReason";
        public const string SyleLioKeyPushRelyingPartyUrl = "RelyingPartyUrl";
        public const string SyleLioKeyAllowSms = "AllowSMS";
        public const string SyleLioKeyAllowEmail = "AllowEmail";
        
        public const string SyleLioKeyAllowCall = "AllowCall";
        public const string SyleLioKeyAllowPushSms = "AllowPushSMS";
        public const string SyleLioKeyAllowPushApp = "AllowPushApp";
        public const string SyleLioKeyAllowPushVoice = "AllowPushVoice";
   
        // ldap gateway specific properties
        public const string SyleLioLdapGatewaySslCertificatePfxPath = "LdapGatewaySslCertificatePfxPath";
        public const string SyleLioLdapGatewaySslCertificatePfxPw = "LdapGatewaySslCertificatePfxPw";
        
        public const string SyleLioLdapGatewaySslCertificateThumbprint = "LdapGatewaySslCertificateThumbprint";
        public const string SyleLioLdapGatewayPort = "LdapGatewayPort";
        public const string SyleLioLdapGatewayEndPoint = "LdapGatewayEndPoint";
        
        public const string SyleLioLdapGatewayServiceAccount = "LdapGatewayServiceAccount";
        public const string SyleLioLdapGatewayServiceAccountPw = "LdapGatewayServiceAccountPw";
        public const string SyleLioTargetDirectory = "LdapTargetDirectory";
        public const string SyleLioDemoUserName = "LdapDemoUsername";
        public const string SyleLioLdapEndPoint = "LdapEndPoint";
        public const string SyleLioLdapEndPointPort = "LdapEndPointPort";
        
        public const string SyleLioLdapBaseDn = "LdapBaseDn";
        public const string SyleLioLdapUseTls = "LdapUseTls";
        public const string SyleLioLdapDomain = "LdapDomain";
        public const string SyleLioAdDomain = "ActiveDirectoryDomain";
        public const string SyleLioLdapReceiveTimeoutSeconds = "LdapReceiveTimeoutSeconds";
        public const string SyleLioLdapSendTimeoutSeconds = "LdapSendTimeoutSeconds";
        /// <summary>
        /// Null for an instance built from a stream, so Save() and Reload() need a file name set
        /// first by Save(string) or Reload(string).
        /// </summary>
        private string _filename;
        /// <summary>
        /// Keys use the default ordinal comparer, so "LdapPort" and "ldapport" are separate
        /// entries.
        /// </summary>
        private Dictionary<string, string> _list;

        /// <summary>
        /// A missing file is created empty, leaving no settings.
        /// </summary>
        public PropertyFile(string file)
        {
            Reload(file);
        }

        public PropertyFile(Stream s)
        {
            LoadFromStream(s);
        }

        /// <summary>
        /// An empty stored value, as from a line "Key=", is returned as "" rather than defValue;
        /// only a missing key or a null field yields the default.
        /// </summary>
        public string Get(string field, string defValue) { return Get(field) ?? defValue; }
        public string Get(string field)
        {
            // The null check is needed because ContainsKey(null) throws ArgumentNullException.
            if (field == null || !_list.ContainsKey(field))
                return null;
            return _list[field];
        }

        /// <summary>
        /// Stores value.ToString(), so value must not be null; an existing key is overwritten in
        /// place.
        /// </summary>
        public void Set(string field, object value)
        {
            if (!_list.ContainsKey(field))
                _list.Add(field, value.ToString());
            else
                _list[field] = value.ToString();
        }

        public void Save()
        {
            Save(_filename);
        }

        /// <summary>
        /// Replaces the whole file with the dictionary's contents, so comments, skipped lines and
        /// outer quotes in the old file are not kept. A key whose value is empty or whitespace is
        /// left out, and a value loaded from 'x' is saved as x.
        /// </summary>
        public void Save(string filename)
        {
            this._filename = filename;

            StreamWriter sw;
            if (!File.Exists(filename))
            {
                sw = System.IO.File.CreateText(filename);
            }
            else
            {
                sw = new StreamWriter(filename);
            }

            foreach (var prop in _list.Keys.ToArray())
                if (!string.IsNullOrWhiteSpace(_list[prop]))
                    sw.WriteLine(prop + "=" + _list[prop]);
            sw.Close();

        }

        public void Reload()
        {
            Reload(_filename);
        }

        public void Reload(String filename)
        { 
            _filename = filename;
            // The dictionary is replaced before the file check, so reloading a missing file leaves
            // the instance empty rather than keeping old values.
            _list = new Dictionary<string, string>();

            if (File.Exists(filename))
                LoadFromFile(filename);
            else
                File.Create(filename).Close();
        }

        /// <summary>
        /// Reads the stream as UTF-8, and disposing the reader also closes the caller's stream. A
        /// read failure is logged to the Application event log and rethrown as an ArgumentException
        /// that carries no inner exception.
        /// </summary>
        private void LoadFromStream(Stream s)
        {
           
            _list = new Dictionary<string, string>();

            
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
            {
                try
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (!string.IsNullOrEmpty(line) &&
                            !line.StartsWith(";") &&
                            !line.StartsWith("#") &&
                            !line.StartsWith("'") &&
                            line.Contains('='))
                        {
                            int index = line.IndexOf('=');
                            string key = line.Substring(0, index).Trim();
                            string value = line.Substring(index + 1).Trim();

                            // Strips a single pair of matching outer quotes, so "'secret'" becomes
                            // secret. A lone quote is kept as the value.
                            if (value.Length > 1 && ((value.StartsWith("\"") && value.EndsWith("\"")) || (value.StartsWith("'") && value.EndsWith("'"))))
                                value = value.Substring(1, value.Length - 2);

                            // Add throws on a repeated key, and the empty catch keeps the first
                            // value: after "A=1" then "A=2", A stays 1.
                            try
                            {
                                _list.Add(key, value);
                            }
                            catch { }
                        }
                    }
                   
                    
                }
                catch
                {
                    EventLog.WriteEntry("Application", "PropertyFile:LoadFromStream() - Unable to load config data. Check that it is registered and correct.", EventLogEntryType.Information);
                    throw new System.ArgumentException();
                   
                }
               
              
            }
        }

        /// <summary>
        /// Unlike LoadFromStream, errors from File.ReadAllLines reach the caller unchanged. The
        /// dictionary is not reset here because Reload has just replaced it.
        /// </summary>
        private void LoadFromFile(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                // The comment prefixes are tested at the first character only, so an indented line
                // such as "  # a=b" is loaded as key "# a" with value "b".
                if ((!string.IsNullOrEmpty(line)) &&
                    (!line.StartsWith(";")) &&
                    (!line.StartsWith("#")) &&
                    (!line.StartsWith("'")) &&
                    (line.Contains('='))) {

                    // Only the first = splits the line, so "a = b=c" gives key "a" and value
                    // "b=c"; a line starting with = gives an empty key.
                    int index = line.IndexOf('=');
                    string key = line.Substring(0, index).Trim();
                    string value = line.Substring(index + 1).Trim();

                    if (value.Length > 1 && ((value.StartsWith("\"") && value.EndsWith("\"")) || (value.StartsWith("'") && value.EndsWith("'"))))
                        value = value.Substring(1, value.Length - 2);

                    try
                    {
                        _list.Add(key, value);
                    }
                    catch { }
                }
            }
        }
    }
}
