/*
 * Holds one user's data in memory for the Libs.LDAP interfaces. The constructor fills in the ID,
 * user name, e-mail, first and last name and password, while Department, Job and Mobile stay unset
 * until assigned.
 */
using Libs.LDAP;

namespace ServerRequestManagerLdapLib
{

    internal class PelreZaUserData : Libs.LDAP.IUserData, Libs.LDAP.INamed
    {
        
        public long UserID { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// INamed exposes UserName as the name.
        /// </summary>
        string INamed.Name => UserName;
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Recomputed on each read, so "Ann" and "Lee" give "Ann Lee", and a null part leaves just
        /// the other part next to the space.
        /// </summary>
        public string FullName => FirstName + " " + LastName;

        public string EMail { get; set; }

        public IGroup Department { get; set; }

        public string Job { get; set; }

        public string Mobile { get; set; }

        internal string Password { get; set; }

        public PelreZaUserData(long UserID, string UserName, string EMail, string FirstName, string LastName, string Password)
        {
            this.UserID = UserID;
            this.UserName = UserName;
            this.FirstName = FirstName;
            this.LastName = LastName;
            this.EMail = EMail;
            this.Password = Password;
        }
    }
}
