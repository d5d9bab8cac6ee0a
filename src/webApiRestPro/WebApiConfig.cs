/*
 * Sets up Web API by adding a text media-type formatter, enabling attribute routes, and then
 * mapping the conventional api/{controller}/{id} route with id optional.
 */
using System.Net.Http.Headers;
using System.Web.Http;

namespace webApiRestPro
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            config.Formatters.Add(new WebApiMvc4.TextMediaTypeFormatter());

            // Web API routes
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
