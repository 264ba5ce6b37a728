namespace Libs.LDAP.Core
{
    /// <summary>
    /// Values are the application tag numbers of the LDAP protocol operations, so they must not
    /// be reordered.
    /// </summary>
    public enum LdapOperation : byte
    {
        BindRequest = 0,
        BindResponse = 1,
        UnbindRequest = 2,
        SearchRequest = 3,
        SearchResultDone = 5,
        CompareResponse = 15,
        AbandonRequest = 16
    }
}
