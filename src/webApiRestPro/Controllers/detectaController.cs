/*
 * Receives a radar reading (LapRadar), checks it, and stores it through the InsLAPRadar procedure
 * on the database named by the Servidor-LAP and Banco-LAP settings. It answers with a JSON object
 * whose "codigo" is 1 or -1. RegistraLap owns opening and closing the connection and reports
 * failure through a ref message. The Debug setting adds log lines, and the SalvaJson setting
 * writes the request body to a file on a background thread.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using webApiRestPro.Models;
using webApiRestPro.Services;
using ModuloRadar;
using System;
using System.IO;
using webtnw;
using System.Configuration;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace webApiRestPro.Controllers
{
    public class detectaController : ApiController
    {
        private clsValbeTor cmdMw;
        /// <summary>
        /// Controllers are created per request, so these helpers are not shared between requests.
        /// </summary>
        ValidaOcr cmd = new ValidaOcr();
        ClasseDml cmdBD = new ClasseDml();

        // POST api/<controller>
        public async Task<HttpResponseMessage> Post([FromBody]LapRadar value)        // Returns an action result
        {
            string sRet = "";
            HttpStatusCode code=0;

            JObject obJ;

            try
            {
                try
                {
                    // A missing Debug or SalvaJson key throws, and the request ends in the catch
                    // at 398 with status 400.
                    bool bDebug = (ConfigurationManager.AppSettings["Debug"].ToString().ToLower() == "true");
                    bool bSalvaJson = (ConfigurationManager.AppSettings["SalvaJson"].ToString().ToLower() == "true");

                    string sJson = JsonConvert.SerializeObject(value);
                    // A null body serializes to "null", which JObject.Parse rejects, giving status
                    // 400.
                    obJ = JObject.Parse(sJson);

                    try
                    {
                        // An empty string means the reading passed the checks; any other text is
                        // the error, returned with status 400.
                        sRet = cmd.checaJsonLap(obJ);

                        if (sRet == "")
                        {
                            if (bDebug)
                                ValidaDados.checaLog("Registrando: " + value.Camera.Numero.ToString() + "/" + value.Placa);
                            // RegistraLap fills sErro only when it returns false.
                            string sErro = null;
                            if (RegistraLap(value, ref sErro)) { 
                                sRet = "{\"codigo\":1,\"mensagem\":\"Movimento Registrado\"}";
                                code =HttpStatusCode.OK;
                                if (bDebug)
                                    ValidaDados.checaLog("Sucesso    : " + value.Camera.Numero.ToString() + "/" + value.Placa);
                            }
                            else
                            {
                                sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sErro) + "}";
                                if (bDebug)
                                    ValidaDados.checaLog("Erro       : " + value.Camera.Numero.ToString() + "/" + value.Placa);
                                code = HttpStatusCode.BadRequest;
                                // Connection or database error text is logged in preference to the
                                // procedure's reply.
                                if (cmdBD.SError != null)
                                    ValidaDados.checaLog("Erro (BD): " + cmdBD.SError);
                                else
                                    ValidaDados.checaLog("Erro (BD): " + sErro);
                                ValidaDados.checaLog("Erro (Post): " + sJson);
                            }

                            // The file is written whether or not registration succeeded, but only
                            // for readings that passed validation.
                            if (bSalvaJson)
                            {
                                string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                DateTime dDH = DateTime.Now;
                                // Pads the milliseconds to four digits. For example, 7 gives
                                // "00007", which is cut to "0007", and 123 gives "0123".
                                string sMili = "0000" + dDH.Millisecond.ToString();
                                sMili = sMili.Substring(sMili.Length - 4, 4);
                                // The camera number is followed directly by the timestamp, then
                                // the milliseconds, ID and plate, for example FluxoLap_5 +
                                // timestamp + 0123_ID_plate.json.
                                string sNome = sDir + "FluxoLap_" + value.Camera.Numero.ToString() + dDH.ToString("yyyy-MM-dd_HH_mm_ss_") +
                                    sMili + "_" + value.ID.ToString() + "_" + value.Placa + ".json";
                                // Writing on a background thread keeps the response from waiting
                                // on disk. Because IsBackground is true, process shutdown does not
                                // wait for the write to finish.
                                Thread thEnvioE = new System.Threading.Thread(() => gravaArquivoJ(sNome, sJson));
                                thEnvioE.Priority = System.Threading.ThreadPriority.Normal;
                                thEnvioE.IsBackground = true;
                                thEnvioE.Start();
                            }
                        }
                        else
                        {
                            if (bDebug)
                                ValidaDados.checaLog("Erro       :" + value.Camera.Numero.ToString() + "/" + value.Placa);
                            sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                            code = HttpStatusCode.BadRequest;
                            ValidaDados.checaLog("Erro (Post): " + sRet);
                        }
                    }
                    catch (Exception e)
                    {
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
            catch (Exception e)
            {
                // Reached only if an inner catch handler throws, and it always answers with the
                // same fixed message.
                code = HttpStatusCode.BadRequest;
                sRet= "{\"codigo\":-1,\"mensagem\":\"Erro: Joson/Imagem Inválida\"}";
                ValidaDados.checaLog("Erro (Post): " + sRet);
                ValidaDados.checaLog("Erro (Post): " + e.Message);
                ValidaDados.checaLog("Erro (Post): " + e.StackTrace);
                string sJson = JsonConvert.SerializeObject(value);
                ValidaDados.checaLog("Erro (value): " + sJson);
            }

            obJ = JObject.Parse(sRet);
            return this.Request.CreateResponse(code, obJ);
        }

        /// <summary>
        /// Deletes any existing file first, and errors from that delete are ignored. WriteAllText
        /// replaces the file in any case. Only the file name and the error message are logged.
        /// </summary>
        static void gravaArquivoJ(string sNome, string sLista)
        {
            try
            {
                try
                {
                    if (File.Exists(sNome))
                        File.Delete(sNome);
                }
                catch
                {
                }
                File.WriteAllText(sNome, sLista);
            }
            catch (Exception e)
            {
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + Path.GetFileName(sNome));
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + e.Message);
            }
        }

        /// <summary>
        /// Sends camera number, DataHora in current-culture text and plate as quoted parameters,
        /// with a null plate sent as empty. Success means the procedure echoed back exactly the
        /// same plate. For example, sending ABC1234 and receiving ABC1234 returns true, while any
        /// other reply becomes the error text.
        /// </summary>
        private Boolean RegistraLap(LapRadar value, ref string sErro)
        {
            string sPar = "";
            try {
                sPar = "'" + value.Camera.Numero.ToString() + "','" + value.DataHora.ToString() + "','" + (value.Placa ?? "").Replace("'", "''") + "'";
                string sServidor = ConfigurationManager.AppSettings["Servidor-LAP"].ToString();
                string sBanco = ConfigurationManager.AppSettings["Banco-LAP"].ToString();
                // Unlike QueryController, this always uses the fixed credentials.
                cmdBD.sqlConnectionString = @"Data Source=" + sServidor + @";Initial Catalog=" + sBanco + @";Persist Security Info=True;Password=<db-password>; User ID=<db-user>; Connection Timeout=360";

                if (cmdBD.abreConn())
                {
                    string sPlaca = cmdBD.Exevalue("InsLAPRadar", sPar);
                    if (sPlaca == value.Placa)
                    {
                        cmdBD.fechaConn();
                        return true;
                    }
                    else
                    {
                        sErro = sPlaca;
                        cmdBD.fechaConn();
                        return false;
                    }
                }
                else
                    ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);
                    // Only reached when abreConn returned false, because both branches of the
                    // inner if return.
                    sErro = cmdBD.SError;
                    return false;
            }
            catch (Exception e)
            {
                 // Any exception becomes the error text, and the parameter string built so far is
                 // logged.
                 sErro = e.Message;
                 ValidaDados.checaLog("Erro (IniciaParam): Parametro = " + sPar);
                 return false;
            }
        }
    }
}
