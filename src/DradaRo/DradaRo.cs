/*
 * Calls JSON web services through RestSharp: a plate check by GET with a date in the query, a POST
 * whose JSON is built here from plate, date and equipment, and several general POST and GET
 * helpers that take a URL and a JSON string. Most methods replace the shared client field with a
 * new RestClient for their own URL, so the URL given to the constructor lasts only until one of
 * them runs; checaPlaca and BasicPost reuse whatever client is already there. Responses are
 * cleaned by stripping backslashes and unquoting embedded objects, parsed with a Newtonsoft
 * JObject, and reduced to one or more fields or to an error string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using RestSharp;
using Newtonsoft.Json.Converters;

using System.Net.Http;
using System.Net.Http.Headers;
namespace DradaRo
{
    public class DradaRo
    {
        /// <summary>
        /// Base URL from the second constructor; checaPlaca reads it only when client is still
        /// null, and the field is public, so a caller can also set it directly.
        /// </summary>
        public string apiUrlFull;

        /// <summary>
        /// Shared by every method; because most of them overwrite it, a later checaPlaca posts to
        /// the URL of whichever method ran last rather than to apiUrlFull.
        /// </summary>
        RestClient client;

        /// <summary>
        /// Written only by validaPlaca: null when the service answers with a one-character code,
        /// the service text when the answer is longer, or "Erro: " plus the exception message.
        /// </summary>
        public string sErro = "";
        /// <summary>
        /// Leaves client null; checaPlaca then builds one from apiUrlFull, which is null unless the
        /// caller has set it.
        /// </summary>
        public DradaRo()
        {

        }
        public DradaRo(string sURL)
        {
            apiUrlFull = sURL;
            client = new RestClient(apiUrlFull);
        }

        /// <summary>
        /// Asks the Placas endpoint about a plate for today's local date and turns GetRest's string
        /// into a bool. A one-character answer decides the result: "0" gives true, any other
        /// character (for example "1") gives false with sErro left null, and an empty answer also
        /// gives false. A longer answer counts as a message and is stored in sErro.
        /// </summary>
        public bool validaPlaca(string sPlaca, string apiUrl = "http://127.0.0.1/webnewtesc/Api")
        {
            try
            {
                sErro = null;
                // The plate is concatenated without URL encoding; the date is today's local date
                // in yyyy-MM-dd form.
                apiUrl = apiUrl + "/Placas?sPlaca=" + sPlaca + "&sData=" + string.Format("{0:yyyy-MM-dd}", DateTime.Now);
                string sRes = GetRest(apiUrl);
                // A "-1" code cannot land here as a two-character result, because GetRest replaces
                // it with the mensagem field.
                if (sRes.Length > 1)
                {
                    sErro = sRes;
                    return false;
                }

                return sRes == "0";
            }
            catch (Exception ex)
            {
                sErro = "Erro: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends a GET to apiUrl and, for a 200 response with content, returns the codigo field, or
        /// mensagem when codigo is "-1". If the cleaned content parses but has no codigo, the whole
        /// cleaned text is returned. A non-200 status, empty content or content that does not parse
        /// gives "Erro: " plus a description.
        /// </summary>
        public string GetRest(string apiUrl, string sBody = null)
        {
            // Any query string stays part of the base URL that the new client is given.
            client = new RestClient(apiUrl);
            RestRequest request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            if (sBody != null)
            {

                // Removing backslashes turns a body written as an escaped JSON string, such as
                // {\"a\":1}, back into plain JSON; carriage returns and line feeds are dropped as
                // well.
                sBody = sBody.Replace(@"\", "").Replace("\r", "").Replace("\n", "");
                // This parse only checks the body: malformed JSON throws here, outside any try, so
                // the exception reaches the caller.
                JObject jBody = JObject.Parse(sBody);
                // The cleaned string, not the parsed JObject, becomes the request body.
                request.AddParameter("application/json", sBody, ParameterType.RequestBody);
            }

            IRestResponse response;
            response = client.Execute(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if (!string.IsNullOrEmpty(response.Content))
                {
                    try
                    {
                        // Turns an object that arrived serialised inside a JSON string into plain
                        // JSON: "{\"codigo\":\"0\"}" loses its backslashes, then the quote before
                        // { and the quote after } are dropped, leaving {"codigo":"0"}.
                        string sRetRest = response.Content.Replace(@"\", "").Replace(@"""{", @"{").Replace(@"}""", @"}");
                        JObject retR = JObject.Parse(sRetRest);
                        try
                        {
                            // A missing codigo makes ToString throw on null; the empty catch then
                            // keeps the whole cleaned text as the result.
                            sRetRest = retR["codigo"].ToString();
                            if (sRetRest == "-1") sRetRest = retR["mensagem"].ToString();
                        }
                        catch { }
                        return sRetRest;
                    }
                    catch (Exception ex)
                    {
                        return "Erro: " + ex.Message;
                    }
                }
                else
                    return "Erro: " + response.StatusDescription;
            }
            else
                return "Erro: " + response.StatusDescription;
        }

        /// <summary>
        /// Posts a JSON body to the current client with a fixed orgaoid, the radar as equiptoid,
        /// the plate and the date. It returns the autorizacao field, or the erro field when
        /// autorizacao is absent. A non-200 status or empty content returns the bare
        /// StatusDescription, without the "Erro: " prefix that parse failures get.
        /// </summary>
        public string checaPlaca(string sPlaca, string sData, string sRadar)
        {
            string sBody = "";
            sBody += "{";
            sBody += "\"orgaoid\": \"268610\",";
            // The values are inserted into the JSON text without escaping, so a double quote in
            // sRadar, sPlaca or sData makes JObject.Parse below throw, and that exception leaves
            // the method.
            sBody = sBody + "\"equiptoid\": \"" + sRadar + "\",";
            sBody = sBody + "\"placa\": \"" + sPlaca + "\",";
            sBody = sBody + "\"data\": \"" + sData + "\"";
            sBody += "}";

            // The client is created only when absent, so after another method has replaced it this
            // request goes to that method's URL.
            if (client == null) client = new RestClient(apiUrlFull);
            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            JObject jBody = JObject.Parse(sBody);
            // The body is passed as the parsed JObject, whereas GetRest passes the string.
            request.AddParameter("application/json", jBody, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if (!string.IsNullOrEmpty(response.Content))
                {
                    try
                    {
                        string sRetRest = response.Content.Replace(@"\", "").Replace(@"""{", @"{").Replace(@"}""", @"}");
                        JObject retR = JObject.Parse(sRetRest);
                        try
                        {
                            sRetRest = retR["autorizacao"].ToString();
                            return sRetRest;
                        }
                        catch
                        {
                            // If erro is missing too, the null dereference reaches the outer catch
                            // and the result becomes "Erro: " plus its message.
                            sRetRest = retR["erro"].ToString();
                        }
                        return sRetRest;
                    }
                    catch (Exception ex)
                    {
                        return "Erro: " + ex.Message;
                    }
                }
                else
                    return response.StatusDescription;
            }
            else
                return response.StatusDescription;
        }

        /// <summary>
        /// Posts cleaned JSON to apiUrl. For a 200 response with content, it returns the result
        /// field followed by the status description and RestSharp's ResponseStatus, three lines in
        /// all. When result is absent, it returns codigo, mensagem and placa followed by the same
        /// two lines, five lines in all. A non-200 status or empty content returns only
        /// StatusDescription.
        /// </summary>
        public string PostRest3(string apiUrl, string sBody)
        {
            sBody = sBody.Replace(@"\", "").Replace("\r", "").Replace("\n", "");

            client = new RestClient(apiUrl);
            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            // Parsing only checks the JSON; malformed input throws out of the method here.
            JObject jBody = JObject.Parse(sBody);
            request.AddParameter("application/json", jBody, ParameterType.RequestBody);


            IRestResponse response = client.Execute(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if (!string.IsNullOrEmpty(response.Content))
                {
                    try
                    {
                        string sRetRest = response.Content.Replace(@"\", "").Replace(@"""{", @"{").Replace(@"}""", @"}");
                        JObject retR = JObject.Parse(sRetRest);
                        try
                        {
                            sRetRest = retR["result"].ToString();
                            return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                        }
                        catch { }

                        // Reached only when result is absent; if any of codigo, mensagem or placa
                        // is missing, the outer catch returns "Erro: " text instead.
                        sRetRest = retR["codigo"].ToString() + "\r\n" + retR["mensagem"].ToString() + "\r\n" + retR["placa"].ToString();
                        return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                    }
                    catch (Exception ex)
                    {
                        return "Erro: " + ex.Message;
                    }
                }
                else
                    return response.StatusDescription;
            }
            else
                return response.StatusDescription;
        }

        /// <summary>
        /// The response is ignored and "-1" is always returned.
        /// </summary>
        public string BasicPost(string url,object content)
        {
            // A malformed url makes the Uri constructor throw a UriFormatException before anything
            // is sent.
            Uri uri = new Uri(url);
            if (client == null) client = new RestClient(uri);
            // Setting BaseUrl on an existing client also changes the target for later calls that
            // reuse client, such as checaPlaca.
            client.BaseUrl = uri;

            // -1 is the infinite timeout value, so Execute can block for as long as the server
            // keeps the connection open.
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            // content is handed to RestSharp as given, with no cleaning or parsing.
            request.AddParameter("application/json", content, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            return "-1";
        }

        /// <summary>
        /// Posts the cleaned JSON string with only an Accept header and reads any returned content
        /// whatever the status code. The result is "Retorno: codigo : mensagem" followed by a
        /// "Status:" line with the description and ResponseStatus. Content that lacks either field
        /// or is not JSON gives "Erro: " text, and empty content gives StatusDescription.
        /// </summary>
        public string PostTorvotia(string apiUrl, string sBody)
        {
            sBody = sBody.Replace(@"\", "").Replace("\r", "").Replace("\n", "");

            client = new RestClient(apiUrl);
            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Accept", "application/json");
            JObject jBody = JObject.Parse(sBody);
            request.AddParameter("application/json", sBody, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            if (!string.IsNullOrEmpty(response.Content))
            {
                try
                {
                    string sRetRest = response.Content.Replace(@"\", "").Replace(@"""{", @"{").Replace(@"}""", @"}");
                    JObject retR = JObject.Parse(sRetRest);
                    sRetRest = "Retorno: " + retR["codigo"].ToString() + " : " + retR["mensagem"].ToString();
                    return sRetRest + "\r\nStatus: " + response.StatusDescription + " - " + response.ResponseStatus.ToString();
                }
                catch(Exception ex)
                {
                    return "Erro: " + ex.Message;
                }
            }
            else
                return response.StatusDescription;
        }

        /// <summary>
        /// Builds the same request and result shape as PostRest3 but does not check the status
        /// code, so an error response with JSON content is parsed for result or for codigo,
        /// mensagem and placa in the same way.
        /// </summary>
        public string PostRest4(string apiUrl, string sBody)
        {
            sBody = sBody.Replace(@"\", "").Replace("\r", "").Replace("\n", "");

            client = new RestClient(apiUrl);
            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            JObject jBody = JObject.Parse(sBody);
            request.AddParameter("application/json", jBody, ParameterType.RequestBody);


            IRestResponse response = client.Execute(request);
            if (!string.IsNullOrEmpty(response.Content))
            {
                try
                {
                    string sRetRest = response.Content.Replace(@"\", "").Replace(@"""{", @"{").Replace(@"}""", @"}");
                    JObject retR = JObject.Parse(sRetRest);
                    try
                    {
                        sRetRest = retR["result"].ToString();
                        return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                    }
                    catch { }

                    sRetRest = retR["codigo"].ToString() + "\r\n" + retR["mensagem"].ToString() + "\r\n" + retR["placa"].ToString();
                    return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                }
                catch (Exception ex)
                {
                    return "Erro: " + ex.Message;
                }
            }
            else
                return response.StatusDescription;
        }
        /// <summary>
        /// Strips only backslashes, so line breaks stay in the body, then gives the JObject to
        /// AddBody with the JSON request format; the response is handled as in PostRest4.
        /// </summary>
        public string PostRest2(string apiUrl, string sBody) 
        {
            sBody = sBody.Replace(@"\", "");

            client = new RestClient(apiUrl);
            RestRequest request = new RestRequest("", Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            JObject jBody = JObject.Parse(sBody);
            request.AddBody(jBody);

            IRestResponse response = client.Execute(request);
            if (!string.IsNullOrEmpty(response.Content))
            {
                try
                {
                    string sRetRest = response.Content.Replace(@"\", "").Replace(@"""{", @"{").Replace(@"}""", @"}");
                    JObject retR = JObject.Parse(sRetRest);
                    try
                    {
                        sRetRest = retR["result"].ToString();
                        return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                    }
                    catch { }

                    sRetRest = retR["codigo"].ToString() + "\r\n" + retR["mensagem"].ToString() + "\r\n" + retR["placa"].ToString();
                    return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                }
                catch(Exception ex)
                {
                    return "Erro: " + ex.Message;
                }
            }
            else
                return response.StatusDescription;
        }

        /// <summary>
        /// Sends a multipart POST with sBody as a form field named data and one optional header
        /// taken from sTokenP; the response is handled as in PostRest4.
        /// </summary>
        public string PostRest(string apiUrl, string sBody, string[] sTokenP)
        {
            sBody = sBody.Replace(@"\", "");
            client = new RestClient(apiUrl);
            RestRequest request = new RestRequest("", Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AlwaysMultipartFormData =true;

            // The boundary is the current tick count in hex, sent as a separate header named
            // boundary rather than inside Content-Type.
            string boundary = "------------------------" + DateTime.Now.Ticks.ToString("x");
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddHeader("boundary", boundary);
            // sTokenP must hold at least one element; when the first (header name) is non-empty,
            // the second is used as its value, so a single-element array then throws.
            if (sTokenP[0] != "") request.AddHeader(sTokenP[0], sTokenP[1]);

            // An empty body adds no data field at all.
            if (sBody != "") request.AddParameter("data", sBody);
            IRestResponse response = client.Execute(request);
            if (!string.IsNullOrEmpty(response.Content))
            {
                try
                {
                    string sRetRest = response.Content.Replace(@"\", "").Replace(@"""{", @"{").Replace(@"}""", @"}");
                    JObject retR = JObject.Parse(sRetRest);
                    try
                    {
                        sRetRest = retR["result"].ToString();
                        return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                    }
                    catch { }

                    sRetRest = retR["codigo"].ToString() + "\r\n" + retR["mensagem"].ToString() + "\r\n" + retR["placa"].ToString();
                    return sRetRest + "\r\n" + response.StatusDescription + "\r\n" + response.ResponseStatus.ToString();
                }
                catch (Exception ex)
                {
                    return "Erro: " + ex.Message;
                }
            }
            else
                return response.StatusDescription;
        }

        /// <summary>
        /// Sends a GET with an optional header and body and returns the raw content, unchanged, if
        /// it parses as JSON, whatever the status code. Content that does not parse gives "Erro: "
        /// text, and empty content gives an empty string.
        /// </summary>
        public string GetRest(string apiUrl, string sBody, string[] sTokenP)
        {
            sBody = sBody.Replace(@"\", "");
            client = new RestClient(apiUrl);
            RestRequest request = new RestRequest("", Method.GET);
            request.RequestFormat = DataFormat.Json;
            if (sTokenP[0] != "") request.AddHeader(sTokenP[0], sTokenP[1]);

            if (sBody != "") request.AddBody(sBody);
            IRestResponse response = client.Execute(request);
            if (!string.IsNullOrEmpty(response.Content))
            {
                try
                {
                    // The parse is only a check; unlike the other methods, no cleaning is applied
                    // to the content returned.
                    JObject retR = JObject.Parse(response.Content);

                    return response.Content;
                }
                catch (Exception ex)
                {
                    return "Erro: " + ex.Message;
                }
            }
            else
                return "";
        }
    }
}
