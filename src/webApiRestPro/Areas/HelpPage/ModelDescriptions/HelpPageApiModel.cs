using System.Collections.Generic;
using System.Web.Http.Description;

namespace webApiRestPro.Areas.HelpPage.ModelDescriptions
{
    /// <summary>
    /// What the page of one API shows: the API, the media types it reads and writes, and the
    /// samples set for them.
    /// </summary>
    public class HelpPageApiModel
    {
        public ApiDescription ApiDescription { get; set; }
        public List<string> RequestMediaTypes { get; set; }
        public List<string> ResponseMediaTypes { get; set; }
        public Dictionary<string, object> Samples { get; set; }
    }
}
