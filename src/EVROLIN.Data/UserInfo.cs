/*
 * Carries only the customer id that CreateNewUser assigns.
 */
namespace EVROLIN.Data
{
    public class UserInfo
    {
        public string MasterCustomerId { get; set; }
    }
}
