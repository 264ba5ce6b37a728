namespace Libs.LDAP.Core
{
    /// <summary>
    /// Values are the BER universal tag numbers, so they must not be reordered.
    /// </summary>
    public enum UniversalDataType : byte
    {
        Boolean = 1,
        Integer = 2,
        OctetString = 4,
        Enumerated = 10,
        Sequence = 16
    }
}
