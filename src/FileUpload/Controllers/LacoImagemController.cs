/*
 * Accepts a multipart upload carrying OCR data as a JSON part named DadosOcr and one image part,
 * either PlacaOcr or ImagemOcr, and hands them to ValidaOcr. Post reads each posted part into a
 * byte array. It deserializes the JSON part into OcrLaco and keeps the image bytes along with a
 * flag for which image part they came from. The JSON is then checked by checaJsonLaco and, when
 * that returns an empty string, processed by processaLaco, which also sets the HTTP status. The
 * error paths shown answer with a JSON body holding codigo -1 and a mensagem, with status 400 or
 * 500, and log through ValidaDados.checaLog.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using webApiRestPro.Models;
using webApiRestPro.Services;

namespace FileUpload.Controllers
{
    public class LacoImagemController : ApiController
    {
        /// <summary>
        /// Holds the validator used for both the check and the processing step; it lives as long as
        /// this controller instance.
        /// </summary>
        ValidaOcr cmd = new ValidaOcr();
        /// <summary>
        /// Set from the Debug app setting only when a DadosOcr part is read; when true, the cleaned
        /// JSON text is logged before it is deserialized.
        /// </summary>
        Boolean bDebug = false;

        public async Task<HttpResponseMessage> Post()
        {
            string sRet = "";
            HttpStatusCode code = 0;
            OcrLaco jsonObj = null;
            byte[] bImagem = null;
            // True when the kept image came from ImagemOcr and false for PlacaOcr; it selects the
            // check rules and the Tipo letter sent on.
            Boolean bGrande = false;

            try
            {
                // Files are read from the ASP.NET request directly; a request with no file parts
                // gets the 400 "Falta Dados" reply below.
                var httpRequest = HttpContext.Current.Request;

                // Verifica se o Post possui FILE
                if (httpRequest.Files.Count > 0)
                {
                    var docfiles = new List<string>();
                    // Percorre os arquivos enviados pelo cliente
                    foreach (string file in httpRequest.Files)
                    {
                        var postedFile = httpRequest.Files[file];
                        var filePath = HttpContext.Current.Server.MapPath("~/" + postedFile.FileName);
                        var stm = postedFile.InputStream;

                        // The buffer is sized from the part's declared ContentLength and filled
                        // with one Read call on the part stream.
                        var bBuffer = new byte[postedFile.ContentLength];
                        stm.Read(bBuffer, 0, bBuffer.Length);

                        // Checa se Arquivo é o DadosOcr
                        if (file == "DadosOcr")
                        {
                            // The part is decoded as UTF-8, every quote followed by "=" loses the
                            // "=", and CR and LF are removed before Json.NET parses it.
                            string jsonString = Encoding.UTF8.GetString(bBuffer);
                            jsonString = jsonString.Replace("\"=", "\"");
                            jsonString = jsonString.Replace("\r", "");
                            jsonString = jsonString.Replace("\n", "");

                            // A missing Debug setting makes ToLower throw, and the outer catch
                            // answers 400 "Joson/Imagem Inválida" because the data object is not
                            // yet set.
                            bDebug = ConfigurationManager.AppSettings["Debug"].ToLower() == "true";
                            if (bDebug) ValidaDados.checaLog("Erro (value): " + jsonString);

                            jsonObj = JsonConvert.DeserializeObject<OcrLaco>(jsonString);
                        }

                        // Checa se Arquivo é o PlacaOcr
                        if (file == "PlacaOcr")
                        {
                            using (MemoryStream mem = new MemoryStream(bBuffer))
                            {
                                // Building a Bitmap from the bytes and disposing it at once only
                                // checks that they decode as an image; bytes that do not decode
                                // throw here and reach the outer catch.
                                Image jImg = new Bitmap(mem);
                                jImg.Dispose();

                                // ToArray returns the whole buffer regardless of stream position,
                                // so the stored bytes are the part exactly as received.
                                bImagem = mem.ToArray();
                                // If both image parts are posted, whichever comes later in the
                                // form overwrites bImagem and bGrande.
                                bGrande = false;
                            }
                        }

                        // Checa se Arquivo é o ImagemOcr
                        if (file == "ImagemOcr")
                        { 
                            
                            using (MemoryStream mem = new MemoryStream(bBuffer))
                            {
                                Image jImg = new Bitmap(mem);
                                jImg.Dispose();

                                bImagem = mem.ToArray();
                                bGrande = true;
                            }
                        }
                    }

                    try
                    {
                        // Round-tripping OcrLaco through Json.NET gives checaJsonLaco a JObject;
                        // with no DadosOcr part jsonObj is null, the text is "null", JObject.Parse
                        // throws, and the catch below answers 400.
                        string sJson = JsonConvert.SerializeObject(jsonObj);
                        JObject jv = JObject.Parse(sJson);

                        try
                        {
                            if (bImagem != null)
                            {
                                // An empty string means the JSON passed the checks for this image
                                // kind; any other text is the error message.
                                sRet = cmd.checaJsonLaco(jv, bGrande);
                                if (sRet == "")
                                {
                                    jsonObj.Tipo = bGrande ? "I" : "P";
                                    // processaLaco sets the status through ref and its return text
                                    // becomes the body, so it has to be JSON object text for the
                                    // final JObject.Parse.
                                    sRet = cmd.processaLaco(jsonObj, ref code, bImagem);
                                }
                                else
                                {
                                    // JsonConvert.ToString quotes and escapes the message, so
                                    // quotes or backslashes in it keep the reply valid JSON.
                                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                                    code = HttpStatusCode.BadRequest;
                                    ValidaDados.checaLog("Erro (Post): " + sRet);
                                }
                            }
                            else
                            {
                                sRet = "Falta Imagem Tipo I/P";
                                cmd.checaJsonLaco(jv, bGrande);
                                sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                                code = HttpStatusCode.BadRequest;
                                ValidaDados.checaLog("Erro (Post): " + sRet);
                            }
                        }
                        catch (Exception e)
                        {
                            // Failures inside the check or processing are answered 500, unlike the
                            // 400 for a JSON part that cannot be parsed.
                            sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + e.Message) + "}";
                            code = HttpStatusCode.InternalServerError;
                            ValidaDados.checaLog("Erro (Post): " + sRet);
                        }
                    }
                    catch (Exception ex)
                    {
                        sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + ex.Message) + "}";
                        code = HttpStatusCode.BadRequest;
                        ValidaDados.checaLog("Erro (Post): " + sRet);
                    }
                }
                else
                {
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Falta Dados (Json/Imagem)\"}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception ex)
            {
                // Errors escaping the inner handlers are answered 500 when both the data and an
                // image were already read, and 400 when either is still missing.
                if (bImagem != null && jsonObj != null)
                {
                    code = HttpStatusCode.InternalServerError;
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Dados Inválidos\"}";
                }
                else
                {
                    code = HttpStatusCode.BadRequest;
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Joson/Imagem Inválida\"}";
                }

                ValidaDados.checaLog("Erro (Post): " + sRet);
                ValidaDados.checaLog("Erro (Post): " + ex.Message);
                ValidaDados.checaLog("Erro (Post): " + ex.StackTrace);
                string sJson = JsonConvert.SerializeObject(jsonObj);
                ValidaDados.checaLog("Erro (value): " + sJson);
            }

            // Every path has set sRet to JSON object text by now, so the parsed object is sent
            // with the chosen status.
            JObject obj = JObject.Parse(sRet);

            return Request.CreateResponse(code, obj);
        }
    }
}
