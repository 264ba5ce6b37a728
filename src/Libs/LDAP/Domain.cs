/*
 * Builds the directory base DN from the company name and a top-level component, so a Company.Name
 * of "Big Shop" with the default "com" gives "dc=big.shop,dc=com". The company part is computed
 * once and cached, while the top-level part can be changed at any time through DomainCommon.
 */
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
            // A null value falls back to "com"; any other value is stored lower-cased, so "ORG"
            // reads back as "org".
            set {  this.dc = (value == null) ? "com" : value.ToLower();}
        }

        public override string ToString()
        {
            return "dc=" + this.NormalizedDC + ",dc=" + this.DomainCommon ;
        }

        private string normalizedDc;
        public string NormalizedDC 
        { 
            get
            {
                // Filled on first read and never recomputed, so later changes to Company or its
                // Name do not change ToString. With no Company the component is the literal
                // "null".
                if (this.normalizedDc == null)
                {
                    this.normalizedDc = (this.Company == null) ? "null" : this.Company.Name
                        .Replace(' ', '.')
                        .Replace('\t', '.')
                        .Replace(';', '.')
                        .ToLower();
                    // Only one trailing dot is removed: "Big Shop  " becomes "big.shop.." and then
                    // "big.shop.".
                    if (this.normalizedDc.EndsWith(".")) this.normalizedDc = this.normalizedDc.Substring(0,this.normalizedDc.Length-1);
                }
                return this.normalizedDc;
            }
        }

        public Domain(IDataSource Source)
        {
            this.Source = Source;            
            this.dc = "com";
        }

    }

}
