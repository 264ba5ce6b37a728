/*
 * Byte codes 0 to 2 for the three LDAP search scopes.
 */
namespace Libs.LDAP.Core
{
    internal enum Scope : byte
    {
        baseObject = 0,
        singleLevel = 1,
        wholeSubtree = 2
    }
}
