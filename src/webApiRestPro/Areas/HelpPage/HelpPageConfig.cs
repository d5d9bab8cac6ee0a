/*
 * Sets up help-page samples by registering a fixed text sample for the application/bson media type
 * on the given Web API configuration.
 */
using System.Net.Http.Headers;
using System.Web.Http;
using webApiRestPro.Areas.HelpPage.ModelDescriptions;
using webApiRestPro.Models;

namespace webApiRestPro.Areas.HelpPage
{
    public static class HelpPageConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.SetSampleForMediaType(new TextSample("Binary JSON content. See http://bsonspec.org for details."), new MediaTypeHeaderValue("application/bson"));
        }
    }
}
