/*
 * Plain data holder for a company's integer Id, CompanyName and companyMasterCustomerID string,
 * with no logic.
 */
using System.Web;
using System.Web.Mvc;

namespace EVROLIN.Login.Controllers
{
    public class Company
    {
        public int Id { get; set; }
        public string CompanyName { get; set; }
        public string companyMasterCustomerID { get; set; }
    }
}
