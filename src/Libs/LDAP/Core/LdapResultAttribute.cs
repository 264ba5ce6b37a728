namespace Libs.LDAP.Core
{
    /// <summary>
    /// An LDAPResult operation: result code, matched DN and diagnostic message.
    /// </summary>
    public class LdapResultAttribute : LdapAttribute
    {
        public LdapResultAttribute(LdapOperation operation, LdapResult result, string matchedDN, string diagnosticMessage) : base(operation)
        {
            ChildAttributes.Add(new LdapAttribute(UniversalDataType.Enumerated, result));
            ChildAttributes.Add(new LdapAttribute(UniversalDataType.OctetString, matchedDN));
            ChildAttributes.Add(new LdapAttribute(UniversalDataType.OctetString, diagnosticMessage));
        }
    }
}
