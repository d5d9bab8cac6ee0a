/*
 * Sends one vehicle passage to an HTTP endpoint as multipart form data: a JSON part with the
 * capture time, the plate and the trigger type, plus a JPEG image part, posted to the base URL
 * followed by the lane key. enviaImagens formats the time with its offset, may rewrite that
 * offset, calls passage, and turns passage's "1" or error string into a bool and sLog. passage
 * reports the HTTP status through the ref code and uses InternalServerError when the call itself
 * throws.
 */
using System;
using System.Net.Http;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;
namespace ModuloRadar
{
    public class clsEnvioMw
    {
        /// <summary>
        /// Base URL; passage appends "/" and the lane key for every post.
        /// </summary>
        string sUrl = "";

        /// <summary>
        /// When true, passage logs progress and the JSON through clsValbeTor.addLog; error statuses
        /// other than ServiceUnavailable are logged even when it is false.
        /// </summary>
        public bool bDebug = false;
        public clsEnvioMw(string _sUrl)
        {
            sUrl = _sUrl;
        }
        /// <summary>
        /// Envia infração
        /// </summary>
        /// <param name="lane_key"> Faixa exclusiva ID</param>
        /// <param name="sPlaca"> Placa sem mascara</param>
        /// <param name="sDataHora">data e hora da infração</param>
        /// <param name="bImagem">Imagem Jpeg</param>
        /// <param name="sLog">Retorno de erro</param>
        /// <returns>true=Processado</returns>
        public bool enviaImagens(string lane_key, string sPlaca, DateTime sDataHora, byte[] bImagem, ref string sLog, ref HttpStatusCode code, string sFuso)
        {
            // zzz writes the local UTC offset, so a time ends like ".123-03:00".
            string sDtHr = sDataHora.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffzzz");
            // Only an offset ending in "03:00" is rewritten, so a sFuso of "2" turns "-03:00" into
            // "-02:00"; the time itself and any other local offset pass through unchanged, and a
            // two-digit sFuso yields three digits.
            if (sFuso != "0" && sDtHr.EndsWith("03:00"))
                sDtHr = sDtHr.Substring(0, sDtHr.Length - 5) + "0" + sFuso + ":00";

            // This path always sends INDUCTIVE as the trigger type.
            string res = passage(sDtHr, sPlaca, bImagem, lane_key, ref code, "INDUCTIVE");

            // sLog is written only on failure, so a caller that starts it empty can test it for
            // success, as clsValbeTor.enviaMw does.
            if (res != "1")
            {
                sLog = res;
                return false;
            }
            return true;
        }
        private string passage(string captime, string strPlate, byte[] bImagem, string lane_key, ref HttpStatusCode code, string sTipo = "INDUCTIVE")
        {
            try
            {
                JObject joest = new JObject();
                joest.Add("captureTime", captime);
                joest.Add("ntpSync", true);
                // An empty plate or HHH8888 leaves the plate key out of the JSON entirely.
                if (strPlate != "" && strPlate != "HHH8888")
                    joest.Add("plate", strPlate);
                joest.Add("triggerType", sTipo);
                string strdata = joest.ToString();

                byte[] bDadosJson = System.Text.Encoding.UTF8.GetBytes(strdata);
                if (bDebug)
                {
                    clsValbeTor.addLog("Enviando...");
                    clsValbeTor.addLog(strdata);
                }
                // A new HttpClient is created per call and disposed with its content and response
                // when the call ends.
                HttpClient client = new HttpClient();
                MultipartFormDataContent multipartContent = new MultipartFormDataContent();
                ByteArrayContent baC = new ByteArrayContent(bDadosJson);
                // The JSON goes in a part named passage and the JPEG in a part named images[0]
                // with file name image.
                multipartContent.Add(baC, "passage", "passage");

                ByteArrayContent ByteaC = new ByteArrayContent(bImagem);

                ByteaC.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("image/jpeg");
                multipartContent.Add(ByteaC, "images[0]", "image");

                if (bDebug) clsValbeTor.addLog("Enviando Sentry...");
                HttpResponseMessage hspMessage = null;
                try
                {
                    // Reading Result blocks the calling thread until the post completes; a network
                    // failure surfaces as an AggregateException caught below.
                    var response = client.PostAsync(this.sUrl + "/" + lane_key, multipartContent);
                    hspMessage = response.Result;
                    code = hspMessage.StatusCode;
                    // True for exactly OK, Created and Accepted: the negated part covers OK or
                    // Created, and the second test adds Accepted.
                    if (!(hspMessage.StatusCode != System.Net.HttpStatusCode.OK &&
                        hspMessage.StatusCode != System.Net.HttpStatusCode.Created) ||
                        hspMessage.StatusCode == System.Net.HttpStatusCode.Accepted)
                    {
                        if (bDebug) clsValbeTor.addLog("Enviado Ok...");
                        if (hspMessage.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            if (bDebug) clsValbeTor.addLog("Delay Sentry...");
                            // Success is returned only after a pause on the caller's thread: 100
                            // ms for Created and 400 ms for Accepted.
                            if (hspMessage.StatusCode == System.Net.HttpStatusCode.Created) System.Threading.Thread.Sleep(100);
                            if (hspMessage.StatusCode == System.Net.HttpStatusCode.Accepted) System.Threading.Thread.Sleep(400);
                        }
                        return "1";
                    }
                    else
                    {
                        // ServiceUnavailable is returned as an error but not logged.
                        if (hspMessage.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable)
                        {
                            clsValbeTor.addLog("-----------------------------------------");
                            clsValbeTor.addLog("Erro: " + hspMessage.StatusCode.ToString());
                            clsValbeTor.addLog(strdata);
                        }
                        return "Erro: " + hspMessage.StatusCode.ToString();
                    }
                }
                catch (Exception exres)
                {
                    // Any exception during the post, including one raised while reading Result, is
                    // reported as InternalServerError even though no status came back.
                    code = HttpStatusCode.InternalServerError;
                    return "Erro: Result-Server/" + exres.Message;
                }
                finally
                {
                    if (hspMessage != null) hspMessage.Dispose();
                    multipartContent.Dispose();
                    client.Dispose();
                }
            }
            catch (Exception ex)
            {
                code = HttpStatusCode.InternalServerError;
                return "Erro: passage/" + ex.Message;
            }
        }

    }
}
