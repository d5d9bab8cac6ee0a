/*
 * Answers GET requests by checking whether the last path segment, taken as a plate, appears in a
 * file whose path comes from the Brt app setting. The file's text has CRLF pairs removed and is
 * split on '#', and an exact, case-sensitive match against any entry gives result 1, otherwise 0,
 * returned as a JSON object with status 200.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using webApiRestPro.Services;

namespace webApiRestPro.Controllers
{
    public class BrtController : ApiController
    {
        [HttpGet]
        public async Task<HttpResponseMessage> Get()
        {
            string sBrt = System.Configuration.ConfigurationManager.AppSettings.Get("Brt").ToString();
            var httpRequest = HttpContext.Current.Request;
            var sval = httpRequest.Path.TrimEnd('/').Split('/');
            // The plate is the last segment of the decoded path, without query string or trailing
            // slash.
            string sPlaca = sval[sval.Length - 1];
            string sRet = "";
            HttpStatusCode code = 0;
            // Example: a file holding ABC1234#, a line break, then XYZ9876 becomes
            // ABC1234#XYZ9876, so a request ending in /XYZ9876 yields result 1.
            string[] sDados = System.IO.File.ReadAllText(sBrt).Replace("\r\n","").Split('#');
            try
            {
                string sFlag = "0";                    
                for (int i = 0; i < sDados.Length; i++)
                {
                    if (sDados[i] == sPlaca)
                    {
                        sFlag = "1";
                        break;
                    }
                }

                sRet = "{ \"result\": \"" + sFlag + "\" }";
                code = HttpStatusCode.OK;
            }
            catch (Exception)
            {
                sRet = "{message\": \"Não foi possível calcular os dados de previsão para o veículo de placa: " + sPlaca +"\"}";
                code = HttpStatusCode.InternalServerError;
                ValidaDados.checaLog("Erro (Post): " + sRet);
                code = HttpStatusCode.BadRequest;
            }

            JObject obj = JObject.Parse(sRet);

            return Request.CreateResponse(code, obj);
        }
    }
}
