/*
 * A top-level group with a Domain that validates a user name, DN and password over a connection
 * and takes server parameters.
 */
using ServerRequestManagerLdapLib;

namespace Libs.LDAP
{
    public interface IDataSource : IGroup, IDataList, INamed
    {
        Domain Domain { get; }

        bool Validate(LdapConnectionDirect conn, string UserName, string UserNameDN, string Password, bool sfaOnly = false);
        void SetServerParams( LdapServerParams options);
    }
}
