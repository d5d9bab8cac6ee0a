/*
 * Posts a JSON body to a URL through RestSharp and returns the response text, with strings
 * starting with "-1" marking failure. One RestClient lives per instance, and its BaseUrl is reset
 * on every call, so one instance can post to any number of URLs in turn.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Net;
namespace webApiRestTorvotia
{
    public class Requisicao
    {
        private RestClient client;
        public Requisicao()
        {
            client = new RestClient();
        }
        /// <summary>
        /// On success it returns Content. On an unsuccessful response it returns "-1:" plus
        /// ErrorMessage and puts the response body in sErro. If Execute throws, it returns "-1"
        /// alone and leaves sErro unchanged.
        /// </summary>
        public string BasicPost(string url, object content, ref String sErro, String sToken = null)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Parameter cannot be null or empty", "url");
            }
            if (content == null)
            {
                throw new ArgumentException("Parameter cannot be null", "content");
            }

            // new Uri throws UriFormatException for a relative or malformed url, before any
            // request is built.
            Uri uri = new Uri(url);
            client.BaseUrl = uri;

            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");

            // An object that is not already JSON text is serialized to JSON. The body is added the
            // same way on both branches; only the Bearer header differs.
            if (!(content is string)) content = JsonConvert.SerializeObject(content);
            if (sToken != null)
            {
                request.AddHeader("Authorization", "Bearer " + sToken);
                request.AddParameter("application/json", content, ParameterType.RequestBody);
            }
            else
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
                    sErro = response.Content;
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
