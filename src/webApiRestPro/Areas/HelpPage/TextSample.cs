using System.Net.Http.Headers;
using System.Web.Http;

namespace webApiRestPro.Areas.HelpPage
{
    /// <summary>
    /// A fixed text shown as the sample of a media type.
    /// </summary>
    public class TextSample
    {
        public TextSample(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public static class HelpPageConfigurationExtensions
    {
        private const string SampleKey = "HelpPage:Sample:";

        /// <summary>
        /// Sets the sample shown for every API that reads or writes the media type.
        /// </summary>
        public static void SetSampleForMediaType(this HttpConfiguration config, object sample, MediaTypeHeaderValue mediaType)
        {
            config.Properties[SampleKey + mediaType.MediaType] = sample;
        }

        public static object GetSampleForMediaType(this HttpConfiguration config, string mediaType)
        {
            object sample;
            return config.Properties.TryGetValue(SampleKey + mediaType, out sample) ? sample : null;
        }
    }
}
