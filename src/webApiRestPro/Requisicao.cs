using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Web;

namespace webApiRestPro
{
    /// <summary>
    /// Same client as webApiRestTorvotia.Requisicao, but with no token and no error output. Timeout
    /// -1 disables the timeout, so a stalled call can block indefinitely.
    /// </summary>
    public class Requisicao
    {
        private readonly RestClient client;
        /// <summary>
        /// Initialized in the constructor but never read by BasicPost.
        /// </summary>
        private Result result;
        public Requisicao()
        {
            client = new RestClient();
            result = new Result();
        }
        /// <summary>
        /// Returns the body on success, "-1:" plus ErrorMessage on failure, and "-1" if Execute
        /// throws.
        /// </summary>
        public string BasicPost(string url, object content)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Parameter cannot be null or empty", "url");
            }
            if (content == null)
            {
                throw new ArgumentException("Parameter cannot be null", "content");
            }

            Uri uri = new Uri(url);
            client.BaseUrl = uri;
            client.Timeout = -1;
            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");

            // An object that is not already JSON text is serialized to JSON.
            if (!(content is string)) content = JsonConvert.SerializeObject(content);
            request.AddParameter("application/json", content, ParameterType.RequestBody);

            try
            {
                IRestResponse response = client.Execute(request);
                if (response.IsSuccessful)
                {
                    return response.Content;
                }
                else
                {
                    return "-1:" + response.ErrorMessage;
                }
            }
            catch
            {
                return "-1";
            }
        }
    }
}
