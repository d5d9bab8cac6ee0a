/*
 * Registers the HelpPage MVC area by mapping Help/{action}/{apiId} to the Help controller, with
 * Index as the default action and apiId optional, then applies the help-page sample setup to the
 * global Web API configuration.
 */
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Mvc;
using webApiRestPro.Models;

namespace webApiRestPro.Areas.HelpPage
{
    public class HelpPageAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "HelpPage";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "HelpPage_Default",
                "Help/{action}/{apiId}",
                new { controller = "Help", action = "Index", apiId = UrlParameter.Optional });

            HelpPage.HelpPageConfig.Register(GlobalConfiguration.Configuration);
        }
    }
}
