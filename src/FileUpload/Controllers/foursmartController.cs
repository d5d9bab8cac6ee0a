/*
 * Receives a JSON body posted to a URL whose last segment has the form tipo?ID=value, forwards it
 * to a remote service and can keep a copy on disk. Post takes the type and ID from the URL, reads
 * the raw body and checks that it parses as JSON. When the producao setting is true, it calls
 * UploadGoogle, which logs in at UrlA for a token and posts the body to UrlP with it. With the
 * Debug setting on, a background thread also writes the body to a timestamped file under
 * pathJson\Json, after arquivoNaPasta confirms the name stays inside that folder. Replies are
 * small JSON objects with status 200, 400, 415 or 500.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using webApiRestPro.Services;
using webApiRestTorvotia;

namespace FileUpload.Controllers
{
    public class foursmartController : ApiController
    {
        ValidaOcr cmd = new ValidaOcr();
        /// <summary>
        /// Set anew by every UploadGoogle call; the login and the upload both go through the same
        /// instance.
        /// </summary>
        private Requisicao cmdRest;
        /// <summary>
        /// These flags are reloaded from app settings at the start of every Post.
        /// </summary>
        private Boolean bDebug = false;
        private Boolean bDebugT = false;
        private Boolean bProducao = false;

        public async Task<HttpResponseMessage> Post()
        {
            string sTipo = "";
            string sRet = "{ }";
            JObject obj = null;
            HttpStatusCode code = 0;

            // These setting reads sit before the try, so a missing key throws out of Post instead
            // of producing the JSON error body.
            bDebug = ConfigurationManager.AppSettings["Debug"].ToLower() == "true";
            bDebugT = ConfigurationManager.AppSettings["DebugTeste"].ToLower() == "true";
            bProducao = ConfigurationManager.AppSettings["producao"].ToLower() == "true";
            string sPathJson = ConfigurationManager.AppSettings["PathJosonTeste"].ToString();
            string bodyText = null;

            try
            {
                // Multipart bodies are refused with 415; the catch below rethrows the
                // HttpResponseException so Web API turns it into that status.
                if (Request.Content.IsMimeMultipartContent())
                {
                    throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
                }

                // Dados na Url
                string sUrl = System.Web.HttpContext.Current.Request.Url.ToString();
                string sID = "";
                if (bDebugT) ValidaDados.checaLog("Url: " + sUrl);

                try
                {
                    // For a URL ending in "abc?ID=42" this yields sTipo "abc" and sID "42"; any
                    // name before "=" works the same. With no "?" or no "=" the index lookups
                    // throw and the reply is 400 URL Inválido, and "abc?ID=4=2" gives "4".
                    string[] sDados = sUrl.Split('/');
                    sTipo = sDados[sDados.Length - 1];
                    sDados = sTipo.Split('?');
                    sTipo = sDados[0];
                    sID = sDados[1];
                    sDados = sID.Split('=');
                    sID = sDados[1];

                    try
                    {
                        // The input stream is rewound to its start, so the whole body is read even
                        // if its position was moved earlier in the request.
                        StreamReader bodyStream = new StreamReader(HttpContext.Current.Request.InputStream);
                        bodyStream.BaseStream.Seek(0, SeekOrigin.Begin);
                        bodyText = bodyStream.ReadToEnd();
                    }
                    catch (Exception e)
                    {
                        sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Body Inválido\"}";
                        obj = JObject.Parse(sRet);
                        code = HttpStatusCode.BadRequest;
                        ValidaDados.checaLog("Erro (Body): " + sUrl);
                        ValidaDados.checaLog("Erro (Body): " + e.Message);
                        return Request.CreateResponse(code, obj);
                    }

                }
                catch (Exception e)
                {
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: URL Inválido\"}";
                    obj = JObject.Parse(sRet);
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Url): " + sUrl);
                    ValidaDados.checaLog("Erro (Url): " + e.Message);
                    return Request.CreateResponse(code, obj);
                }

                bool bEnvio = false;
                try
                {
                    // The parsed result is not kept; this only makes text that is not valid JSON
                    // throw into the catch below, which answers 500 Envio Inválidos.
                    var jsonP = JsonConvert.DeserializeObject(bodyText);

                    string sErro = null;
                    // Outside production nothing is sent and the body counts as delivered.
                    if(bProducao)
                        bEnvio = UploadGoogle(bodyText, sTipo, sID, ref sErro);
                    else
                        bEnvio = true;
                    if (bDebugT) ValidaDados.checaLog("Enviou: " + sTipo + "/" + sID);
                    // sErro can be filled by either BasicPost call or by a non-OK status in the
                    // service reply, even when bEnvio is true.
                    if (sErro != null) ValidaDados.checaLog("Erro (UploadGoogle): " + sErro);

                    if (bDebug)
                    {

                        string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Json\\";
                        if (!Directory.Exists(sDir))
                            Directory.CreateDirectory(sDir);

                        DateTime dDH = DateTime.Now;

                        // The millisecond is left-padded to four digits by prefixing zeros and
                        // keeping the last four: 7 becomes "0007" and 123 becomes "0123".
                        string sMili = "0000" + dDH.Millisecond.ToString();
                        sMili = sMili.Substring((sMili.Length - 4), 4);
                        // sTipo and sID come straight from the URL, so a value with ".." or path
                        // separators could resolve outside sDir; the name is checked before
                        // anything is written.
                        string sNome = sDir + "fourSmart_" + dDH.ToString("yyyy-MM-dd_HH_mm_ss_") + sMili + "_T-" + sTipo + "_ID-" + sID + ".json";

                        if (arquivoNaPasta(sDir, sNome))
                        {
                            // The file is written on a background thread so the reply does not
                            // wait for disk I/O, and IsBackground lets the process end without
                            // waiting for it.
                            Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, bodyText))
                            {
                                Priority = ThreadPriority.Normal,
                                IsBackground = true
                            };
                            thEnvioE.Start();
                        }
                        else
                        {
                            ValidaDados.checaLog("Erro (gravaArquivoJ): Nome de arquivo inválido: " + sTipo + "/" + sID);
                        }
                    }

                    // bEnvio is false only when UploadGoogle caught an exception, and that case is
                    // answered 400 Json Inválido.
                    if (bEnvio)
                    {
                        if (bDebugT) ValidaDados.checaLog("Sucesso: " + sTipo + "/" + sID);
                        code = HttpStatusCode.OK;
                        sRet = "{\"codigo\":1,\"status\":\"OK\"}";
                    }
                    else
                    {
                        if (bDebugT) ValidaDados.checaLog("Falha: " + sTipo + "/" + sID);
                        code = HttpStatusCode.BadRequest;
                        sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Json Inválido\"}";
                    }

                    obj = JObject.Parse(sRet);
                    return Request.CreateResponse(code, obj);
                }
                catch (Exception e)
                {
                    ValidaDados.checaLog("Erro (Json): " + e.Message);
                    code = HttpStatusCode.InternalServerError;
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Envio Inválidos\"}";
                    ValidaDados.checaLog("Erro (Post): " + e.Message);
                    ValidaDados.checaLog("Erro (Post): " + e.StackTrace);
                    ValidaDados.checaLog("Erro (value): " + bodyText);
                    obj = JObject.Parse(sRet);
                    return Request.CreateResponse(code, obj);
                }

            }
            catch (HttpResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Reached only by exceptions raised outside the inner handlers, since each inner
                // branch returns its own response.
                code = HttpStatusCode.InternalServerError;
                sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Dados Inválidos\"}";

                ValidaDados.checaLog("Erro (Post): " + ex.Message);
                ValidaDados.checaLog("Erro (Post): " + ex.StackTrace);
                ValidaDados.checaLog("Erro (value): " + bodyText);
            }

            obj = JObject.Parse(sRet);

            return Request.CreateResponse(code, obj);
        }

        /// <summary>
        /// Logs in by posting the credentials JSON to UrlA and reads the token field of the reply.
        /// It then posts sArquivo with that token to UrlP followed by sTipo, "?ID=" and sID; for
        /// example, with UrlP ending in "/", sTipo "abc" and sID "42", the target ends in
        /// "/abc?ID=42". Any exception during login or posting is logged and returns false.
        /// </summary>
        private Boolean UploadGoogle(object sArquivo, string sTipo, string sID, ref string sErro)
        {
            try
            {
                // Autenticação
                string sAuth = ConfigurationManager.AppSettings["UrlA"].ToString();
                // posting
                string sPosting = ConfigurationManager.AppSettings["UrlP"].ToString() + sTipo + "?ID=" + sID;
                // Autorização
                string sDados = "{\"username\": \"USERNAME_PLACEHOLDER\", \"password\": \"PASSWORD_PLACEHOLDER\"}";
                object oS = JsonConvert.DeserializeObject(sDados);
                cmdRest = new Requisicao();
                string sRet = cmdRest.BasicPost(sAuth, oS, ref sErro, null);
                JObject jS = JObject.Parse(sRet);
                // A login reply without a token field makes this throw, and the upload is reported
                // as failed.
                string sToken = jS["token"].ToString();

                // Cria Request com TOKEN para envio do OCR
                sRet = cmdRest.BasicPost(sPosting, sArquivo, ref sErro, sToken);

                try
                {
                    // An empty reply skips the status check. A reply that is not JSON or has no
                    // status field lands in the catch, and both still count as sent. A status
                    // other than "OK" is returned through sErro.
                    if (sRet != "")
                    {
                        jS = JObject.Parse(sRet);
                        string sStatus = jS["status"].ToString();
                        if (sStatus != "OK") sErro = sStatus;
                    }
                }
                catch 
                {
                    return true;
                }

                return true;
            }
            catch (Exception e)
            {
                ValidaDados.checaLog("Erro (UploadGoogle): " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and accepts the file only if its path starts with
        /// the folder path plus a trailing separator, compared ignoring case. The separator stops a
        /// sibling such as C:\data\JsonX\f.json from matching C:\data\Json. Any exception while
        /// resolving, such as illegal path characters, returns false.
        /// </summary>
        private static bool arquivoNaPasta(string sPasta, string sArquivo)
        {
            try
            {
                string sBase = Path.GetFullPath(sPasta);
                if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    sBase += Path.DirectorySeparatorChar;
                return Path.GetFullPath(sArquivo).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes an existing file of the same name first and ignores any failure there, since
        /// WriteAllText overwrites anyway. A write failure is logged with the file name only, and
        /// the thread then ends.
        /// </summary>
        private static void gravaArquivoJ(string sNome, string sLista)
        {
            try
            {
                try
                {
                    if (File.Exists(sNome))
                        File.Delete(sNome);
                }
                catch { }

                File.WriteAllText(sNome, sLista);
            }
            catch (Exception e)
            {
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + Path.GetFileName(sNome));
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + e.Message);
            }
        }
    }
}
