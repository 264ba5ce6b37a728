/*
 * The four ASN.1 tag classes, numbered 0 to 3 in BER order.
 */
namespace Libs.LDAP.Core
{
    public enum TagClass : byte
    {
        Universal,
        Application,
        Context,
        Private
    }
}
