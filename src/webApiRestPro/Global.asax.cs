/*
 * Boots the web application: areas, Web API configuration, global filters and MVC routes, in that
 * order. It then starts the clsValbeTor loop enviaMw on a background thread; at shutdown it only
 * sets that object's bSair flag.
 */
using System.Threading;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using ModuloRadar;

namespace webApiRestPro
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        // The retry loop that resends the .flu files of the offline middleware path.
        private static clsValbeTor cmdMw;

        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            cmdMw = new clsValbeTor("");
            // IsBackground keeps this thread from holding the process open at shutdown.
            cmdMw.thEnvioD = new Thread(cmdMw.enviaMw) { IsBackground = true };
            cmdMw.thEnvioD.Start();
        }

        protected void Application_End()
        {
            cmdMw.bSair = true;
        }
    }
}
