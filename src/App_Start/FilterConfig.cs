/*
 * Registers MVC's HandleErrorAttribute as a global filter so that it handles exceptions thrown by
 * controller actions.
 */
using System.Web;
using System.Web.Mvc;

namespace EVROLIN.Login
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
