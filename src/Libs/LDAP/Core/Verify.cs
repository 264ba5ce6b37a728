/*
 * A yes-or-no test on a value of type T, contravariant in T.
 */
namespace Libs.LDAP.Core
{
    internal delegate bool Verify<in T>(T obj);
}
