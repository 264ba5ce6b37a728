/*
 * A named list of users and groups that can build its CN.
 */
namespace Libs.LDAP
{
    public interface IGroup : IDataList, INamed
    {
        string BuildCN();
    }
}
