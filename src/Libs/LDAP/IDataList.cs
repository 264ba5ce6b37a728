/*
 * Something that can enumerate its users and its groups, as IUserData and IGroup.
 */
using System.Collections.Generic;

namespace Libs.LDAP
{
    public interface IDataList
    {
        IEnumerable<IUserData> ListUsers();
        IEnumerable<IGroup> ListGroups();
    }
}
