namespace Libs.LDAP.Core
{
    /// <summary>
    /// Values are the LDAP result codes, so they must not be reordered.
    /// </summary>
    public enum LdapResult : byte
    {
        success = 0,
        compareFalse = 5,
        invalidCredentials = 49
    }
}
