/*
 * Serves the Web API help pages. Index hands every ApiDescription from the API explorer of the
 * global configuration to its view. Api finds one description by its friendly id and collects the
 * distinct media types its request and response formatters support. It then attaches the sample
 * stored in the configuration properties for each of those types, so only types given one through
 * SetSampleForMediaType show a sample.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Mvc;
using webApiRestPro.Areas.HelpPage.ModelDescriptions;

namespace webApiRestPro.Areas.HelpPage.Controllers
{
    /// <summary>
    /// Help/Index lists every API of the service; Help/Api/{apiId} shows one of them.
    /// </summary>
    public class HelpController : Controller
    {
        /// <summary>
        /// Read on each access, so the pages see the configuration that Application_Start builds
        /// through WebApiConfig.Register.
        /// </summary>
        private HttpConfiguration Configuration
        {
            get { return GlobalConfiguration.Configuration; }
        }

        public ActionResult Index()
        {
            return View(Configuration.Services.GetApiExplorer().ApiDescriptions);
        }

        public ActionResult Api(string apiId)
        {
            // An unknown id gives null and a 404; if two descriptions share a friendly id, the
            // first one is shown.
            var api = Configuration.Services.GetApiExplorer().ApiDescriptions.FirstOrDefault(d => d.GetFriendlyId() == apiId);
            if (api == null)
                return HttpNotFound();

            var model = new HelpPageApiModel
            {
                ApiDescription = api,
                RequestMediaTypes = MediaTypes(api.SupportedRequestBodyFormatters),
                ResponseMediaTypes = MediaTypes(api.SupportedResponseFormatters),
                Samples = new Dictionary<string, object>()
            };
            // Union drops duplicates, so a type that is both read and written is looked up once.
            foreach (string mediaType in model.RequestMediaTypes.Union(model.ResponseMediaTypes))
            {
                object sample = Configuration.GetSampleForMediaType(mediaType);
                if (sample != null)
                    model.Samples[mediaType] = sample;
            }
            return View(model);
        }

        private static List<string> MediaTypes(IEnumerable<MediaTypeFormatter> formatters)
        {
            return formatters.SelectMany(f => f.SupportedMediaTypes).Select(m => m.MediaType).Distinct().ToList();
        }
    }
}
