using System;
using Libs.LDAP.Core;

namespace Libs.LDAP
{
    public class Domain
    {
        protected IDataSource Source;      

        public Company Company { get; set; }

        private string dc; // Domain component (com, org etc.)

        public string DomainCommon
        {
            get { return this.dc; }
            set {  this.dc = (value == null) ? "com" : value.ToLower();}
        }

        public override string ToString()
        {
            return "dc=" + this.NormalizedDC + ",dc=" + this.DomainCommon ;
        }

        private string pc;
        public string NormalizedDC 
        { 
            get
            {
                if (this.pc == null)
                {
                    this.pc = (this.Company == null) ? "null" : this.Company.Name
                        .Replace(' ', '.')
                        .Replace('\t', '.')
                        .Replace(';', '.')
                        .ToLower();
                    if (this.pc.EndsWith(".")) this.pc = this.pc.Substring(0,this.pc.Length-1);
                }
                return this.pc;
            }
        }

        public Domain(IDataSource Source)
        {
            this.Source = Source;            
            this.dc = "com";
        }

    }

}
