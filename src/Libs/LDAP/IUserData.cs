/*
 * Read-only profile of one directory user: a numeric ID, name parts, e-mail, mobile number, job
 * and the department group it belongs to.
 */
namespace Libs.LDAP
{
    public interface IUserData : INamed
    {
        long UserID { get; }
        string FirstName { get; }
        string LastName { get; }
        string FullName { get; }
        string EMail { get; }
        IGroup Department { get; }
        string Job { get; }
        string Mobile { get; }
        
        
       
    }
}
