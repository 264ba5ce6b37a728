/*
 * Anything that exposes a read-only Name, shared by users, groups and data sources.
 */
namespace Libs.LDAP
{
    public interface INamed
    {
        string Name { get; }
    }
}
