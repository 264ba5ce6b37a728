/*
 * Plain data holder for a company's name, phone and postal address; Domain reads only Name to
 * build its directory component.
 */
namespace Libs.LDAP
{
    public class Company
    {    
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string PostCode { get; set; }
        public string Address { get; set; }
    }
}
