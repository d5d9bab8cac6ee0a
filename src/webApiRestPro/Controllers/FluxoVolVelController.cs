/*
 * Receives one volume-and-speed count record by POST, checks its JSON form, stores it through a
 * database procedure and replies with a JSON body whose codigo is 1 on success or -1 on failure.
 * Post serializes the bound model to a JObject for cmd.checaJsonFluxoVolVel and calls
 * RegistraVolVel only when that check returns empty text. Depending on the Debug, SalvaJson and
 * SalvaJsonErro settings, it logs progress and writes the request JSON under pathJson\Logs on a
 * background thread through gravaArquivoJ. Every database helper here follows the same sequence on
 * the shared cmdBD: set sqlConnectionString from AppSettings, abreConn, execute, then fechaConn
 * whether or not the open succeeded.
 */
using ModuloRadar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Configuration;
using System.Web.Http;
using webApiRestPro.Models;
using webApiRestPro.Services;
using webtnw;

namespace webApiRestPro.Controllers
{
    public class FluxoVolVelController : ApiController
    {
        /// <summary>
        /// Validator used as a pass/fail check: an empty string back from checaJsonFluxoVolVel
        /// means the JSON passed, and any other text is an error message that is passed on to the
        /// client.
        /// </summary>
        ValidaOcr cmd = new ValidaOcr(); // ferramentas de OCR

        /// <summary>
        /// One database helper shared by every method of this controller. Each method overwrites
        /// sqlConnectionString before abreConn, so the calls must run one after another on this
        /// instance and never overlap.
        /// </summary>
        ClasseDml cmdBD = new ClasseDml();

        clsValbeTor cmdMw;

        // POST api/FluxoVolVel
        public async Task<HttpResponseMessage> Post([FromBody]FluxoVolVel value)
        {
            // sRet ends up holding the complete JSON reply text and code its HTTP status. Every
            // branch and catch below sets both, and the two are joined into the response at the
            // end.
            string sRet = "";
            HttpStatusCode code=0;
            JObject obj;
            try
            {
                try
                {
                    // A missing AppSettings key makes ToString throw on null, and the catch for
                    // setup errors answers BadRequest. Lowering the text first means "True" and
                    // "TRUE" also turn the flag on.
                    bool bDebug = (ConfigurationManager.AppSettings["Debug"].ToString().ToLower() == "true");
                    bool bSalvaJson = (ConfigurationManager.AppSettings["SalvaJson"].ToString().ToLower() == "true");
                    bool bSalvaJsonErro = (ConfigurationManager.AppSettings["SalvaJsonErro"].ToString().ToLower() == "true");


                    // Re-serializing the bound model gives the validator a JObject, and sJson is
                    // also the exact text later saved to disk. A null body serializes to "null",
                    // which JObject.Parse rejects, so it also ends in the BadRequest catch.
                    string sJson = JsonConvert.SerializeObject(value);
                     obj = JObject.Parse(sJson);

                    try
                    {
                        sRet = cmd.checaJsonFluxoVolVel(obj);
                        if (sRet == "") // Json válido
                        {
                            string sURL = "";
                            string sKey = "";
                            string sLog = "";
                            bool bEnviOnline = false;

                            if (bDebug) ValidaDados.checaLog("Inicia VolVel: " + value.equipamento + "/" + value.faixa.ToString());

                            // Gravacao de log do sistema
                            string sRetRegistro = "";
                            // RegistraVolVel returns true only when the procedure's reply contains
                            // "OK". sRetRegistro receives that reply, or "-1" if the connection
                            // could not be opened.
                            if (RegistraVolVel(value, ref sRetRegistro))
                            {
                                if (bDebug) ValidaDados.checaLog("Registro: " + sRetRegistro);
                                // Convert.ToDateTime uses the server culture. A date text it
                                // cannot read throws here after the record was already stored, and
                                // the reply then becomes a 500 from the catch below.
                                DateTime dt = Convert.ToDateTime(value.data);
                                code = HttpStatusCode.OK;
                                // JsonConvert.ToString quotes and escapes the procedure's text, so
                                // the hand-built reply stays valid for the JObject.Parse at the
                                // end. For example, a reply of OK 5 becomes
                                // {"codigo":1,"mensagem":"OK 5"}.
                                sRet = "{\"codigo\":1,\"mensagem\":" + JsonConvert.ToString(sRetRegistro) + "}";

                                if (bSalvaJson)
                                {
                                    string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                    DateTime dDH = DateTime.Now;
                                    string sMili = "0000" + dDH.Millisecond.ToString();
                                    sMili = sMili.Substring(sMili.Length - 4, 4);
                                    // The name joins equipment, date (yyyy-MM-dd), period start,
                                    // period end, lane and speed interval. For example, equipment
                                    // R1, periods 10:00 and 10:15, lane 2 and interval 40 give a
                                    // name ending in 10:00_10:15_2_40.json. The name carries no
                                    // clock time, so resending the same record replaces the
                                    // earlier file.
                                    string sNome = "FluxoRd_" + value.equipamento + dt.ToString("yyyy-MM-dd") + value.periodoIni + "_" + value.periodoFim + "_"+ value.faixa.ToString()+ "_" + value.intervaloVel + ".json";
                                    // Colons are removed so 10:00 becomes 1000, because Windows
                                    // file names cannot hold them. Backslashes become slashes so
                                    // that Path.GetFileName keeps only the text after the last
                                    // slash, which keeps the file inside sDir but drops anything
                                    // before that slash.
                                    sNome = sDir + Path.GetFileName(sNome.Replace(":", "").Replace("\\", "/"));
                                    // A separate thread lets the reply return without waiting for
                                    // the disk. As a background thread it does not hold the
                                    // process open, so a shutdown can cut the write short, and its
                                    // errors are only logged inside gravaArquivoJ.
                                    Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, sJson));
                                    thEnvioE.Priority = ThreadPriority.Normal;
                                    thEnvioE.IsBackground = true;
                                    thEnvioE.Start();
                                }

                                if (bDebug) ValidaDados.checaLog("Sucesso: " + value.equipamento + "/" + value.faixa.ToString() + "/" + value.intervaloVel + "/" + value.periodoIni + "-" + value.periodoFim);

                            }
                            else
                            {
                                // "Erro: " is put before the procedure's reply, so a failed open
                                // shows up to the client as "Erro: -1".
                                sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRetRegistro) + "}";
                                code = HttpStatusCode.BadRequest;
                                // SError is logged as well, because RegistraVolVel logs only its
                                // parameters and the procedure's reply.
                                ValidaDados.checaLog("Erro (BD): " + cmdBD.SError);
                                ValidaDados.checaLog("Erro (Post): Erro Equipamento");
                                if (bSalvaJsonErro)
                                {
                                    // The name is built the same way as on the success path, so a
                                    // failed and a later successful send of the same record write
                                    // to the same file.
                                    DateTime dt = Convert.ToDateTime(value.data);
                                    string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                    DateTime dDH = DateTime.Now;
                                    string sMili = "0000" + dDH.Millisecond.ToString();
                                    sMili = sMili.Substring(sMili.Length - 4, 4);
                                    string sNome = "FluxoRd_" + value.equipamento + dt.ToString("yyyy-MM-dd") + value.periodoIni + "_" + value.periodoFim + "_" + value.faixa.ToString() + "_" + value.intervaloVel + ".json";
                                    sNome = sDir + Path.GetFileName(sNome.Replace(":", "").Replace("\\", "/"));
                                    ValidaDados.checaLog("Json : " + sNome);
                                    Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, sJson));
                                    thEnvioE.Priority = ThreadPriority.Normal;
                                    thEnvioE.IsBackground = true;
                                    thEnvioE.Start();
                                }
                                if (bDebug) ValidaDados.checaLog("Falha: " + value.equipamento + "/" + value.faixa.ToString() + "/" + value.intervaloVel + "/" + value.periodoIni + "-" + value.periodoFim);
                            }
                        }
                        else
                        {
                            // Here sRet is the validator's message, wrapped into the error reply
                            // before it is logged.
                            sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                            code = HttpStatusCode.BadRequest;
                            ValidaDados.checaLog("Erro (Post): " + sRet);
                            if (bSalvaJsonErro)
                            {
                                // The record failed validation, so value.data may not be a
                                // readable date. This catch keeps a bad date from replacing the
                                // BadRequest reply with a 500.
                                try
                                {
                                    DateTime dt = Convert.ToDateTime(value.data);
                                    string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                    DateTime dDH = DateTime.Now;
                                    string sMili = "0000" + dDH.Millisecond.ToString();
                                    sMili = sMili.Substring(sMili.Length - 4, 4);
                                    string sNome = "FluxoRd_" + value.equipamento + dt.ToString("yyyy-MM-dd") + value.periodoIni + "_" + value.periodoFim + "_" + value.faixa.ToString() + "_" + value.intervaloVel + ".json";
                                    sNome = sDir + Path.GetFileName(sNome.Replace(":", "").Replace("\\", "/"));
                                    ValidaDados.checaLog("Json : " + sNome);
                                    Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, sJson));
                                    thEnvioE.Priority = ThreadPriority.Normal;
                                    thEnvioE.IsBackground = true;
                                    thEnvioE.Start();

                                }
                                catch { }

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors from validation, storage or date parsing are answered as 500,
                        // unlike the setup errors in the next catch.
                        sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + e.Message) + "}";
                        code = HttpStatusCode.InternalServerError;
                        ValidaDados.checaLog("Erro (Post): " + sRet);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures before validation, such as a missing setting or a body that
                    // does not parse, and answers BadRequest.
                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + ex.Message) + "}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception e)
            {
                // The two inner catches take every exception, so this block runs only when code
                // inside one of those catch blocks throws.
                code = HttpStatusCode.BadRequest;
                sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Joson/Imagem Inválida\"}";
                ValidaDados.checaLog("Erro (Post): " + sRet);
                ValidaDados.checaLog("Erro (Post): " + e.Message);
                ValidaDados.checaLog("Erro (Post): " + e.StackTrace);
                string sJson = JsonConvert.SerializeObject(value);
                ValidaDados.checaLog("Erro (value): " + sJson);
            }

            // Every branch builds sRet as a JSON object, so parsing it lets the response be
            // written as a JSON object rather than a quoted string.
            obj = JObject.Parse(sRet);
            return Request.CreateResponse(code, obj);
        }


        /// <summary>
        /// Deletes any existing file first and ignores failures of that delete, since WriteAllText
        /// replaces the file anyway. A missing Logs folder or a locked file makes the write throw,
        /// and only the file name and the message are logged.
        /// </summary>
        static void gravaArquivoJ(string sNome, string sLista)
        {
            try
            {
                try
                {
                    if (File.Exists(sNome)) File.Delete(sNome);
                }
                catch { }
                File.WriteAllText(sNome, sLista);
            }
            catch (Exception ex)
            {
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + Path.GetFileName(sNome));
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + ex.Message);
            }
        }

        /// <summary>
        /// An empty sDir falls back to the SalvaImagem setting, and if that is also empty nothing
        /// is saved. Images go into a yyyyMM subfolder and are named equipment-yyyy_MM-lane.jpg, so
        /// each equipment and lane keeps one image per month and each save replaces it.
        /// </summary>
        static void gravaImagem(string sDir, Infracoes value) // Salva arquivo imagem
        {
            string sImagem="";
            try
            {
                try
                {
                    if (sDir == "") sDir = ConfigurationManager.AppSettings["SalvaImagem"].ToString();
                    if (sDir == "") return;
                    // data and hora are joined with a space and read as one date and time. A value
                    // that cannot be read stops the save before any folder is created.
                    DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);
                    sDir = sDir + "\\" + dt.ToString("yyyyMM")+"\\";
                    if (!Directory.Exists(sDir)) Directory.CreateDirectory(sDir);
                    sImagem = sDir + "\\" + value.equipamento + "-" + dt.ToString("yyyy_MM") + "-" + value.faixa + ".jpg";
                    if (File.Exists(sImagem)) File.Delete(sImagem);
                    File.WriteAllBytes(sImagem, Convert.FromBase64String(value.imagemBase64));
                }
                catch (Exception ex)
                {
                    // The error text goes into a _erro.txt file next to the target, except when
                    // the message contains "used", as when the file is in use. If the failure came
                    // before sImagem was set, the path is empty, that write throws, and the outer
                    // catch swallows it.
                    if (!ex.Message.Contains("used")) File.WriteAllText(sImagem.Replace(".jpg", "_erro.txt"), ex.Message);
                }
            }
            catch { }

        }

        /// <summary>
        /// Builds every field as one quoted, comma-separated parameter string for RegInfracoesWExt
        /// and reports success when the reply contains "OK". The connection is closed even when it
        /// failed to open.
        /// </summary>
        bool RegistraInfracoes(Infracoes value, string sImagem, ref string sRet)
        {
            string sParam="";
            try
            {
                // Grava no BD
                sParam = "'" + value.equipamento + "','" + value.data + "','" + value.hora + "','" + value.vMedido + "','" + value.LimiteLocal + "','" + value.vConsiderada;
                sParam = sParam + "','" + value.tipo + "','" + value.afericao + "','" + value.certificado + "','" + value.faixa + "','" + sImagem + "','" + value.sequencia.ToString();
                sParam = sParam + "','" + value.Local + "','" + value.placa + "','" + value.enquadramento + "','" + value.flagFinal + "','" + value.totalFinal.ToString() + "'";
                string sServer = ConfigurationManager.AppSettings["Servidor"].ToString();
                string sDB = ConfigurationManager.AppSettings["Banco"].ToString();
                cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                    ";Persist Security Info=True;Password=<db_password>; User ID=<db_user>; Connection Timeout=360";
                // Presetting "-1" makes a failed open count as failure, because "-1" contains no
                // "OK".
                sRet = "-1";
                if (cmdBD.abreConn()) // Executa e salva o resultado na variavel sRet
                    sRet = cmdBD.Exevalue("RegInfracoesWExt", sParam);
                else ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);
                // Fechamento da base de dados
                cmdBD.fechaConn();
                // The test is a case-sensitive substring match, so any reply containing OK counts
                // as success.
                bool bRetorno = sRet.Contains("OK");
                if (!bRetorno)
                {
                    ValidaDados.checaLog("Erro (RetBD): sRet = " + sParam);
                    ValidaDados.checaLog("Erro (RetBD): sRet = " + sRet);
                }
                return bRetorno;
            }
            catch (Exception ex)
            {
                // Only the parameter string is logged here, not the exception message.
                string sMensaTx = "Erro (IniciaParam): Parametro = " + sParam;
                ValidaDados.checaLog(sMensaTx);
                return false;
            }
        }

        /// <summary>
        /// Same open, execute, check "OK", close sequence as RegistraInfracoes. Here the values go
        /// to RegVolumetriaVelExt as an object array, and sParam is built only for the error log.
        /// Quantidade is sent as text.
        /// </summary>
        bool RegistraVolVel(FluxoVolVel value, ref string sRet)
        {
            string sParam = "";
            try
            {
                // Grava no BD
                sParam = "'" + value.equipamento + "','" + value.faixa + "','" + value.data + "','" + value.periodoIni + "','" + value.periodoFim+ "','" + value.intervaloVel + "','" + value.Quantidade.ToString() + "','" + value.domEnvio + "'"; 
                string sServer = ConfigurationManager.AppSettings["Servidor"].ToString();
                string sDB = ConfigurationManager.AppSettings["Banco"].ToString();
                cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                    ";Persist Security Info=True;Password=<db_password>; User ID=<db_user>; Connection Timeout=360";
                // "-1" stays in sRet when abreConn fails, so the caller gets false and shows
                // "Erro: -1".
                sRet = "-1";
                if (cmdBD.abreConn()) // Executa e salva o resultado na variavel sRet
                    sRet = cmdBD.Exevalue("RegVolumetriaVelExt", new object[] { value.equipamento, value.faixa, value.data, value.periodoIni,
                        value.periodoFim, value.intervaloVel, value.Quantidade.ToString(), value.domEnvio });
                else ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);
                // Fechamento da base de dados
                cmdBD.fechaConn();
                // The caller sends sRet back as the message in both cases, so its text reaches the
                // client unchanged.
                bool bRetorno = sRet.Contains("OK");
                if (!bRetorno)
                {
                    ValidaDados.checaLog("Erro (RetBD): sRet = " + sParam);
                    ValidaDados.checaLog("Erro (RetBD): sRet = " + sRet);
                }
                return bRetorno;
            }
            catch (Exception ex)
            {
                string sMensaTx = "Erro (IniciaParam): Parametro = " + sParam;
                ValidaDados.checaLog(sMensaTx);
                return false;
            }
        }

        /// <summary>
        /// Retorna a URL e LaneKey do equipamento
        /// </summary>
        /// <param name="sURL">URL para envio</param>
        /// <param name="sKey">LaneKey do equipamento</param>
        /// <returns>Se OK retorna True</returns>
        bool IniciaParam(Infracoes value, ref string sURL, ref string sKey, ref bool bEnviOnline)
        {
            // Reads the first row of SelLaneKey for equipment and lane. An empty result throws on
            // Rows[0], the catch logs it and the method returns false. EnvOnline is true only for
            // "s" or "S".
            string sParam = "";
            try
            {
                sParam = "'" + value.equipamento + "','" + value.faixa + "'";// Parametro PP

                string sServer = ConfigurationManager.AppSettings["Servidor"].ToString();
                string sDB = ConfigurationManager.AppSettings["Banco"].ToString();
                cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                    ";Persist Security Info=True;Password=<db_password>; User ID=<db_user>; Connection Timeout=360";

                if (cmdBD.abreConn()) // Executa e salva o resultado na variavel sRet
                {
                    using (DataSet myResultSet = cmdBD.Execsel("SelLaneKey", sParam, false))
                    {
                        // If the connection does not open, sURL and sKey keep the caller's values,
                        // so callers passing empty strings get false.
                        sURL = myResultSet.Tables[0].Rows[0]["UrlServer"].ToString();
                        sKey = myResultSet.Tables[0].Rows[0]["LaneKey"].ToString();
                        bEnviOnline = myResultSet.Tables[0].Rows[0]["EnvOnline"].ToString().ToLower() == "s";
                    }
                }
                else ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);

                // Fechamento da base de dados
                cmdBD.fechaConn();

                // Each missing value is logged on its own before both are tested for the result.
                if (sURL == "") ValidaDados.checaLog("Erro (endPoint): Url Indisponível = " + sParam);
                if (sKey == "") ValidaDados.checaLog("Erro (LaneKey): KeyIndisponível = " + sParam);
                return (sURL != "" && sKey != "");
            }
            catch (Exception ex)
            {
                string sMensaTx = "Erro (IniciaParam): Parametro = " + sParam;
                ValidaDados.checaLog(sMensaTx);
                return false;
            }
        }



        /// <summary>
        /// Writes the send status to the database named by Servidor-MW and Banco-MW, not the main
        /// one. sST is placed in the parameter list without quotes, so it must already be a valid
        /// literal.
        /// </summary>
        bool updateEnvio(string sST, Infracoes value)
        {
            string sParam = "";
            try
            {
                DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);

                // This gives the relative path \yyyyMM\equipment-yyyy_MM-lane.jpg, the same folder
                // and name gravaImagem uses under its base folder.
                string sDir = "\\" + dt.ToString("yyyyMM");
                string sImagem = sDir + "\\" + value.equipamento + "-" + dt.ToString("yyyy_MM") + "-" + value.faixa + ".jpg";
                sParam = "'" + value.equipamento + "','" + value.faixa + "'," + sST + ",'" + sImagem+ "','"+dt.ToString("yyyy-MM-dd") + "'"; 
                string sServer = ConfigurationManager.AppSettings["Servidor-MW"].ToString();
                string sDB = ConfigurationManager.AppSettings["Banco-MW"].ToString();
                cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                    ";Persist Security Info=True;Password=<db_password>; User ID=<db_user>; Connection Timeout=360";

                if (cmdBD.abreConn()) // Executa e salva o resultado na variavel sRet
                {
                    // A failed open is only logged and the method still returns true, so false
                    // means an exception was thrown.
                    cmdBD.ExecmdProc("UpdEnvio", sParam);
                }
                else ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);


                // Fechamento da base de dados
                cmdBD.fechaConn();
            }
            catch (Exception ex)
            {
                string sMensaTx = "Erro (UpdEnvioOk): Parametro = " + sParam;
                ValidaDados.checaLog(sMensaTx);
                ValidaDados.checaLog("Erro (UpdEnvioOk): " + ex.Message);
                return false;
            }
            return true;
        }




    }
}
