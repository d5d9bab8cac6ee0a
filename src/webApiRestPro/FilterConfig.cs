/*
 * Adds MVC's HandleErrorAttribute to the global filters, applying it to every controller action.
 */
using System.Web;
using System.Web.Mvc;

namespace webApiRestPro
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
