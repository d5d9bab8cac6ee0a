/*
 * Receives a multipart upload, reads each posted part into a byte buffer, and picks out two parts
 * by form name: "passage", which is deserialized as a ValbetorJson, and "images[0]", which is
 * accepted once it decodes as a Bitmap. Each accepted part sets its own flag. The status code is
 * then chosen from the two flags, and the body comes from sRet as it stood before that choice, or
 * from a missing-part message if it was still empty. When DebugTeste is true, the raw buffers and
 * a re-encoded JPEG are saved under timestamped names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using webApiRestPro;
using webApiRestPro.Models;
using webApiRestPro.Services;
namespace FileUpload.Controllers
{
    public class passageTesteController : ApiController
    {
        ValidaOcr cmd = new ValidaOcr();
        bool bDebug = false;

        public async System.Threading.Tasks.Task<HttpResponseMessage> Post()
        {
            string sRet = "{ }";
            HttpStatusCode code = 0;
            ValbetorJson valbetorJson = null;
            byte[] bImagem = null;

            // This is read before the try block, so the DebugTeste key must exist; its value
            // matches "true" in any letter case.
            bDebug = (System.Configuration.ConfigurationManager.AppSettings["DebugTeste"].ToLower() == "true"); // Log

            // These folders are for debug copies, and they are also read outside the try, so both
            // keys must be present even when debugging is off.
            String sPathJson = System.Configuration.ConfigurationManager.AppSettings["PathJosonTeste"].ToString();
            String sPathImagem = System.Configuration.ConfigurationManager.AppSettings["PathImagemTeste"].ToString();

            bool bImagemOK = false;
            bool bJsonOK = false;
            byte[] bBuffer;
            try
            {
                // Checa as entradas
                var httpRequest = HttpContext.Current.Request;
                if (httpRequest.Files.Count > 0)
                {
                    // Nomeia as entradas
                    var docfiles = new List<string>();
                    // Enumerating Files yields form field names, so file is the part's key and not
                    // its file name; parts with other names are read and then ignored.
                    foreach (string file in httpRequest.Files)
                    {
                        var postedFile = httpRequest.Files[file];
                        var filePath = HttpContext.Current.Server.MapPath("~/" + postedFile.FileName);

                        // Monta o buffer
                        Stream stm = postedFile.InputStream;
                        bBuffer = new byte[postedFile.ContentLength];
                        stm.Read(bBuffer, 0, bBuffer.Length);

                        //------------------------------------
                        String sMili = "000000" + System.DateTime.Now.Millisecond.ToString();
                        // Millisecond runs from 0 to 999, so prefixing six zeros and keeping the
                        // last six gives a fixed width: 45 becomes "00000045" and then "000045".
                        sMili = sMili.Substring(sMili.Length - 6, 6);
                        string sNome = String.Format("{0:yyyy-MM-dd}", DateTime.Now) + "_" + String.Format("{0:HH-mm-ss}", DateTime.Now) + "_" + sMili;
                        //------------------------------------

                        if (file.ToString() == "passage") // EH O Json
                        {
                            // The last URL segment goes into the debug JSON file name after
                            // NomeArquivo has replaced any characters not allowed in file names.
                            String[] sKey = httpRequest.RawUrl.Split('/');
                            if (bDebug) // Log
                            {
                                if (!Directory.Exists(sPathJson))
                                    Directory.CreateDirectory(sPathJson);
                                File.WriteAllBytes(sPathJson + "\\Json_" + sNome + "_" + NomeArquivo(sKey[sKey.Length-1]) + ".txt", bBuffer);
                            }

                            // Buffer em string
                            var jsonString = Encoding.UTF8.GetString(bBuffer);

                            // Corrige sujeira na entrada do Json
                            jsonString = jsonString.Replace(@"""=", @"""").Replace("\r", "").Replace("\n", "");

                            // Deserializa o Json
                            valbetorJson = JsonConvert.DeserializeObject<ValbetorJson>(jsonString);
                            // This flag is set only after DeserializeObject returns; a malformed
                            // body throws into the catch with the flag still false.
                            bJsonOK = true;
                        }

                        // Checa imagens
                        if (file.ToString() == "images[0]") // NAO EH O JSON
                        {
                            if (bDebug) // Log
                            {
                                if (!Directory.Exists(sPathImagem))
                                    Directory.CreateDirectory(sPathImagem);
                                File.WriteAllBytes(sPathImagem + "\\ImgA_" + sNome + ".jpg", bBuffer);
                            };

                            // Converte o buffer em Imagem BMP
                            using (MemoryStream mem = new MemoryStream(bBuffer))
                            {
                                // Building the Bitmap is the image check: data that GDI+ cannot
                                // decode throws ArgumentException into the catch before bImagemOK
                                // or bImagem are set.
                                using (var bmp = new Bitmap(mem))
                                {
                                    if (bDebug) // Log
                                        bmp.Save(sPathImagem + "\\ImgB_" + sNome + ".jpg", ImageFormat.Jpeg);
                                    bImagemOK = true;
                                    bImagem = bBuffer;

                                    bmp.Dispose(); // <= Liberar memoria
                                }
                            }
                        };
                    }
                }
                else
                {
                    // A request with no file parts at all. This message is parsed into obj below,
                    // so it stays the body even though the later check replaces sRet with the
                    // missing-image text.
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Falta Dados (Json/Imagem)\"}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception ex)
            {
                // Both parts were read when the failure came, so it is the server's.
                if ((bImagem != null) && (valbetorJson != null))
                {
                    code = HttpStatusCode.InternalServerError;
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Dados Inválidos\"}";
                }
                else
                {
                    code = HttpStatusCode.BadRequest;
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Json/Imagem Inválida\"}";
                }
                ValidaDados.checaLog("Erro (Post): " + sRet);
                ValidaDados.checaLog("Erro (Post): " + ex.Message);
                ValidaDados.checaLog("Erro (Post): " + ex.StackTrace);

                // Grava Json deserializado
                String sJson = JsonConvert.SerializeObject(valbetorJson);
                ValidaDados.checaLog("Erro (value): " + sJson);
            }

            // obj is parsed from sRet at this point. The messages assigned to sRet below become
            // the body only when it is still empty.
            JObject obj = JObject.Parse(sRet); // Se nao der, nao cria outro objeto -> obj
            // Both flags give 200, and the body is obj as parsed above, an empty object on the
            // success path.
            if (bImagemOK & bJsonOK)
            {
                code = HttpStatusCode.OK;
            }
            else
            {
                if (!bImagemOK)
                {
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Falta Imagem\"}";
                    code = HttpStatusCode.BadRequest;
                }
                else
                {
                    // This is reached only with the image present, so the test always holds here,
                    // because the outer branch has already excluded both flags being true.
                    if (!bJsonOK)
                    {
                        sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Falta Json\"}";
                        code = HttpStatusCode.BadRequest;
                    }

                }
                // Example: JSON posted without an image leaves sRet as "{ }" and obj empty, so obj
                // is reparsed to the missing-image message with 400.
                if (obj.Count == 0) obj = JObject.Parse(sRet);
            }

            return this.Request.CreateResponse(code, obj);
        }

        /// <summary>
        /// Replaces each character reported by Path.GetInvalidFileNameChars with '_', so "a:b"
        /// becomes "a_b" on Windows; other characters pass through.
        /// </summary>
        private static string NomeArquivo(string sParte)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                sParte = sParte.Replace(c, '_');
            return sParte;
        }
    }
}
