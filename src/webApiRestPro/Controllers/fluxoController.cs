/*
 * Accepts POSTed Fluxo records, validates them, looks up a target URL and key for the record's
 * equipment and lane in a database, and forwards the decoded image with lane, plate and time
 * through clsValbeTor.enviaMw. Every outcome becomes a JSON body, codigo 1 on success or -1 with a
 * message, returned with the status code chosen along the way. After each send attempt the result
 * is written back to the database, and the request JSON and image may be saved to disk, each on
 * its own background thread. File writes are checked against configured folders by dentroDe, and
 * equipment, lane and path values placed in database arguments pass through escapaSql.
 */
using ModuloRadar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using webApiRestPro.Models;
using webApiRestPro.Services;

namespace webApiRestPro.Controllers
{
    public class fluxoController : ApiController
    {
        /// <summary>
        /// Validator whose checaJsonFluxo returns an empty string when the request passes,
        /// otherwise the error text that is sent back.
        /// </summary>
        ValidaOcr cmd = new ValidaOcr();
        clsValbeTor cmdMw;
        /// <summary>
        /// Database helper reused by IniciaParam and updateEnvio; each sets the connection string
        /// from the Servidor-MW and Banco-MW settings, opens, runs one procedure and closes. Its
        /// SError text is what gets logged when opening fails.
        /// </summary>
        webtnw.ClasseDml cmdBD = new webtnw.ClasseDml();

        // POST api/fluxo
        public async Task<HttpResponseMessage> Post([FromBody]Fluxo value)
        {
            // sRet first holds the validator's error text and later the JSON body parsed at the
            // end; code is set only by the branches below or by enviaMw through ref.
            string sRet = "", vError = "";
            HttpStatusCode code = 0;
            JObject obj = null;
            byte[] bytes = null;

            try
            {
                string sJson = "";
                try
                {
                    // Each flag is true only for the text true in any case; a missing setting
                    // makes ToString throw, which the catch further down turns into a 400
                    // response.
                    bool bDebug = ConfigurationManager.AppSettings["Debug"].ToString().ToLower() == "true";
                    bool bSaveJson = ConfigurationManager.AppSettings["SalvaJson"].ToString().ToLower() == "true";
                    bool bSaveErrJson = ConfigurationManager.AppSettings["SalvaJsonErro"].ToString().ToLower() == "true";
                    string sFuso = ConfigurationManager.AppSettings["Fuso"].ToString();

                    // The bound model is serialized back to text so the validator gets a JObject
                    // and the same JSON can be saved to disk later.
                    sJson = JsonConvert.SerializeObject(value);
                    JObject jObject = JObject.Parse(sJson);
                    try
                    {
                        sRet = cmd.checaJsonFluxo(jObject);

                        // An empty result from checaJsonFluxo means the record passed validation.
                        if (sRet == "")
                        {
                            string sURL = "", sKey = "", vErrSend = "";
                            bool bEnviOnline = false;

                            if (bDebug) ValidaDados.checaLog("Inicia Param: " + value.equipamento + "/" + value.faixa.ToString());
                            // IniciaParam fills sURL, sKey and bEnviOnline from the database;
                            // false means no usable URL or key and is answered below as a 400
                            // database error.
                            if (IniciaParam(value, ref sURL, ref sKey, ref bEnviOnline))
                            {
                                if (bDebug) ValidaDados.checaLog("URL: " + sURL + "/" + sKey);

                                // data and hora are joined with a space and parsed under the
                                // server's current culture; a format it rejects throws and is
                                // answered with 500 by the inner catch.
                                DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);

                                //Converte Imagem
                                bytes = Convert.FromBase64String(value.imagemBase64);

                                // Only the value false (any case) for producao swaps the database
                                // URL for the Homologacao setting; the key from the database is
                                // kept.
                                if (ConfigurationManager.AppSettings.Get("producao").ToString().ToLower() == "false")
                                {
                                    sURL = ConfigurationManager.AppSettings.Get("Homologacao").ToString();
                                    if (bDebug) ValidaDados.checaLog("Nova Url: " + sURL);
                                }

                                // enviaMw reports success through its return value; on failure it
                                // leaves the error text in vErrSend, and it may set the status
                                // code through ref. sFuso is the Fuso setting.
                                if (clsValbeTor.enviaMw(sURL, sKey, bytes, value.faixa, value.placa, dt, bEnviOnline, ref vErrSend, ref code, sFuso))
                                {
                                    // The database update runs on a background thread, so the
                                    // response does not wait for it and any failure there only
                                    // reaches the log.
                                    new System.Threading.Thread(() => updateEnvio("1", value))
                                    { Priority = System.Threading.ThreadPriority.Normal, IsBackground = true }.Start();

                                    // On success the status sent is whatever enviaMw left in code.
                                    sRet = "{\"codigo\":1,\"mensagem\":\"Sucesso\"}";
                                    if (bDebug) ValidaDados.checaLog("Sucesso enviaImagens:");

                                    if (bSaveJson)
                                    {
                                        string sNome = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                        DateTime hoje = DateTime.Now;
                                        // Milliseconds are left-padded to four digits: 7 ms gives
                                        // 00007, whose last four characters are 0007.
                                        string sMil = "0000" + hoje.Millisecond.ToString();
                                        sMil = sMil.Substring(sMil.Length - 4, 4);
                                        // The name joins equipment, the record time as
                                        // yyyy-MM-dd_HH_mm_ss_, the padded milliseconds, lane and
                                        // plate; here no underscore separates equipment from the
                                        // time, unlike the failure-path names.
                                        sNome += "FluxoMw_" + value.equipamento + dt.ToString("yyyy-MM-dd_HH_mm_ss_") + sMil + "_" + value.faixa.ToString() + "_" + value.placa + ".json";

                                        new System.Threading.Thread(() => gravaArquivoJ(sNome, sJson))
                                        { Priority = System.Threading.ThreadPriority.Normal, IsBackground = true }.Start();
                                    }
                                }
                                else
                                {
                                    // The failure is recorded with status 0 using the same
                                    // background-thread pattern.
                                    new System.Threading.Thread(() => updateEnvio("0", value))
                                    { Priority = System.Threading.ThreadPriority.Normal, IsBackground = true }.Start();

                                    // Any "Erro: " prefix is removed so the message is not
                                    // doubled.
                                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + vErrSend.Replace("Erro: ", "")) + "}";

                                    // A 503 from enviaMw is logged more briefly, without the Erro
                                    // label and without saving the JSON, even when SalvaJsonErro
                                    // is on.
                                    if (code != HttpStatusCode.ServiceUnavailable)
                                    {
                                        ValidaDados.checaLog("Envio: " + value.equipamento + "/" + value.faixa.ToString());
                                        ValidaDados.checaLog("Url  : " + sURL + "/" + sKey);
                                        ValidaDados.checaLog("Erro : " + vErrSend);
                                        if (bSaveErrJson)
                                        {
                                            string sNome = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                            DateTime hoje = DateTime.Now;
                                            string sMil = "0000" + hoje.Millisecond.ToString();
                                            sMil = sMil.Substring(sMil.Length - 4, 4);
                                            sNome += "FluxoMw_" + value.equipamento + "_" + dt.ToString("yyyy-MM-dd_HH_mm_ss_") + sMil + "_" + value.faixa.ToString() + "_" + value.placa + ".json";

                                            ValidaDados.checaLog("Json : " + sNome);

                                            new System.Threading.Thread(() => gravaArquivoJ(sNome, sJson))
                                            { Priority = System.Threading.ThreadPriority.Normal, IsBackground = true }.Start();
                                        }
                                    }
                                    else
                                    {
                                        ValidaDados.checaLog("Envio: " + value.equipamento + "/" + value.faixa.ToString());
                                        ValidaDados.checaLog("Url  : " + sURL + "/" + sKey);
                                        ValidaDados.checaLog(vErrSend);
                                    }
                                    ValidaDados.checaLog("-----------------------------------------");
                                }

                                try
                                {
                                    // Image saving is attempted after both success and failure
                                    // whenever SalvaImagem is non-empty; an exception while
                                    // reading the setting is ignored.
                                    string sDir = ConfigurationManager.AppSettings.Get("SalvaImagem").ToString();
                                    if (sDir != "")
                                    {
                                        new System.Threading.Thread(() => gravaImagem(sDir, value))
                                        { Priority = System.Threading.ThreadPriority.Normal, IsBackground = true }.Start();
                                    }
                                }
                                catch {};


                                bytes = null;
                            }
                            else
                            {
                                // No URL or key for this equipment and lane answers 400 with a
                                // fixed database-registration message.
                                sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Erro BD-Cadastro\"}";
                                code = HttpStatusCode.BadRequest;
                                ValidaDados.checaLog("Erro (BD): " + this.cmdBD.SError);
                                ValidaDados.checaLog("Erro (Post): Erro Equipamento");
                            }

                            sURL = null;
                            sKey = null;
                            vErrSend = null;
                        }
                        else
                        {
                            // The validator's text is quoted and escaped by JsonConvert.ToString
                            // before being embedded in the body.
                            sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                            code = HttpStatusCode.BadRequest;
                            ValidaDados.checaLog("Erro (Post): " + sRet);
                            if (bSaveErrJson)
                            {
                                try
                                {
                                    // The record time is parsed only as a check: an invalid data
                                    // or hora throws into the empty catch and nothing is saved,
                                    // while the name itself uses the current time.
                                    DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);

                                    string sNome = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                    DateTime hoje = DateTime.Now;
                                    string sMil = "0000" + hoje.Millisecond.ToString();
                                    sMil = sMil.Substring(sMil.Length - 4, 4);
                                    sNome += "FluxoMw_" + value.equipamento + "_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss_") + sMil + "_" + value.faixa.ToString() + "_" + value.placa + ".json";
                                    ValidaDados.checaLog("Json : " + sNome);
                                    new System.Threading.Thread(() => gravaArquivoJ(sNome, sJson))
                                    { Priority = System.Threading.ThreadPriority.Normal, IsBackground = true }.Start();
                                }
                                catch {}
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception after validation starts, such as a bad date, bad Base64 or
                        // one thrown by enviaMw, is answered with 500.
                        sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + ex.Message) + "}";
                        code = HttpStatusCode.InternalServerError;
                        ValidaDados.checaLog("Erro (Post): " + sRet);
                    }
                    sFuso = null;
                }
                catch (Exception ex)
                {
                    // Reaching here means a setting was missing or serializing and parsing the
                    // model failed before validation; the answer is 400.
                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + ex.Message) + "}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception ex)
            {
                bytes = Convert.FromBase64String(value.imagemBase64);
                if (bytes != null && value != null)
                {
                    code = HttpStatusCode.InternalServerError;
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Dados Inválidos\"}";
                }
                else
                {
                    code = HttpStatusCode.BadRequest;
                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Joson/Imagem Inválida\"}";
                }
                // The message, stack trace and serialized request are all logged so the failing
                // input can be inspected.
                ValidaDados.checaLog("Erro (Post): " + sRet);
                ValidaDados.checaLog("Erro (Post): " + ex.Message);
                ValidaDados.checaLog("Erro (Post): " + ex.StackTrace);
                string sValues = JsonConvert.SerializeObject(value);
                ValidaDados.checaLog("Erro (value): " + sValues);
                sValues = null;
            }
            // Every path above leaves JSON text in sRet, parsed here so the response carries a
            // JSON object.
            obj = JObject.Parse(sRet);

            return Request.CreateResponse(code, obj);
        }

        /// <summary>
        /// Writes text to sNome, replacing any existing file, only when its full path lies under
        /// the Logs folder of the pathJson setting; errors are logged with just the file name, not
        /// the full path.
        /// </summary>
        private static void gravaArquivoJ(string sNome, string sLista)
        {
            try
            {
                if (!dentroDe(ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\", sNome))
                {
                    ValidaDados.checaLog("Erro (gravaArquivoJ): Nome inválido");
                    return;
                }

                // A failed delete is ignored; WriteAllText overwrites an existing file anyway, and
                // a failure there goes to the outer log handler.
                try
                {
                    if (File.Exists(sNome))
                        File.Delete(sNome);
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
        /// Saves the decoded image as equipment-yyyy_MM-lane.jpg in a yyyyMM folder under
        /// SalvaImagem, creating it as needed, so each equipment and lane keeps one image per month
        /// and the latest overwrites earlier ones.
        /// </summary>
        private static void gravaImagem(string sDir, Fluxo value)
        {
            string sFile = "";
            try
            {
                try
                {
                    // An empty sDir falls back to the setting; if that is empty too, nothing is
                    // saved.
                    if (sDir == "")
                        sDir = ConfigurationManager.AppSettings.Get("SalvaImagem").ToString();

                    if (sDir == "")
                        return;

                    DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);
                    sDir += Path.DirectorySeparatorChar + dt.ToString("yyyyMM") + Path.DirectorySeparatorChar;

                    if (!Directory.Exists(sDir))
                        Directory.CreateDirectory(sDir);

                    string sArq = sDir + Path.DirectorySeparatorChar + value.equipamento + "-" + dt.ToString("yyyy_MM") + "-" + value.faixa + ".jpg";
                    // Names whose full path leaves the month folder, for example an equipment
                    // value containing ..\, are skipped.
                    if (!dentroDe(sDir, sArq))
                        return;

                    sFile = sArq;

                    if (File.Exists(sFile))
                        File.Delete(sFile);

                    File.WriteAllBytes(sFile, Convert.FromBase64String(value.imagemBase64));
                }
                catch (Exception ex)
                {
                    // Errors whose message contains used are not recorded; others are written next
                    // to the image as a _erro.txt file holding the message.
                    if (!ex.Message.Contains("used"))
                        File.WriteAllText(sFile.Replace(".jpg", "_erro.txt"), ex.Message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tells whether sArq resolves inside sBase. Both are normalized by GetFullPath after
        /// backslashes become the platform separator, and the base gets a trailing separator so
        /// C:\Logs does not match C:\LogsOld\x. Case is ignored.
        /// </summary>
        private static bool dentroDe(string sBase, string sArq)
        {
            string sRaiz = Path.GetFullPath(sBase.Replace('\\', Path.DirectorySeparatorChar));
            if (!sRaiz.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sRaiz += Path.DirectorySeparatorChar;
            return Path.GetFullPath(sArq.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(sRaiz, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. a'b becomes
        /// a''b; a null object gives an empty string through Convert.ToString.
        /// </summary>
        private static string escapaSql(object valor)
        {
            return Convert.ToString(valor).Replace("'", "''");
        }

        /// <summary>
        /// Reads UrlServer, LaneKey and EnvOnline ("s" means online) from the first row of
        /// SelLaneKey. An empty result leaves them empty, which is logged and returns false.
        /// </summary>
        private bool IniciaParam(Fluxo value, ref string sURL, ref string sKey, ref bool bEnviOnline)
        {
            string vParam = "";
            try
            {
                // The two quoted arguments for SelLaneKey; equipment EQ'1 and lane 2 give
                // 'EQ''1','2'.
                vParam = "'" + escapaSql(value.equipamento) + "','" + escapaSql(value.faixa) + "'";

                string serverDB = System.Configuration.ConfigurationManager.AppSettings.Get("Servidor-MW").ToString();
                string catalogoDB = System.Configuration.ConfigurationManager.AppSettings.Get("Banco-MW").ToString();

                cmdBD.sqlConnectionString = "Data Source=" + serverDB + ";Initial Catalog=" + catalogoDB + ";Persist Security Info=True;" +
                                        "Password=<password>; User ID=<user>; Connection Timeout=360";

                if (cmdBD.abreConn())
                {
                    // Only the first row of the first table is read; further rows are ignored.
                    using (DataSet ds = cmdBD.Execsel("SelLaneKey", vParam, false))
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        sURL = ds.Tables[0].Rows[0]["UrlServer"].ToString();
                        sKey = ds.Tables[0].Rows[0]["LaneKey"].ToString();
                        bEnviOnline = ds.Tables[0].Rows[0]["EnvOnline"].ToString().ToLower() == "s";
                    }
                }
                else
                    ValidaDados.checaLog("Erro (abreConn): " + this.cmdBD.SError);

                // The connection is closed whether or not opening succeeded, before the values are
                // checked.
                cmdBD.fechaConn();

                if (sURL == "")
                    ValidaDados.checaLog("Erro (endPoint): Url Indisponível = " + vParam);

                if (sKey == "")
                    ValidaDados.checaLog("Erro (LaneKey): KeyIndisponível = " + vParam);

                return (sURL != "" && sKey != "");
            }
            catch (Exception)
            {
                // Any exception, such as a missing setting or column, logs the arguments and
                // returns false, which Post answers as a database error.
                ValidaDados.checaLog("Erro (IniciaParam): Parametro = " + vParam);
                return false;
            }
        }

        /// <summary>
        /// Calls the UpdEnvio procedure with equipment, lane, the send status (1 or 0, inserted
        /// unquoted), the image's relative path and the record date. Post runs it on a background
        /// thread, so failures only reach the log.
        /// </summary>
        private bool updateEnvio(string sST, Fluxo value)
        {
            string vParam = "";
            try
            {
                DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);
                string sDir = "\\" + dt.ToString("yyyyMM");
                // The relative path follows the same folder and name layout that gravaImagem uses
                // under SalvaImagem: \yyyyMM\equipment-yyyy_MM-lane.jpg.
                string sFile = sDir + "\\" + value.equipamento + "-" + dt.ToString("yyyy_MM") + "-" + value.faixa + ".jpg";
                // With equipment EQ1, lane 2 and status 1 this gives
                // 'EQ1','2',1,'\yyyyMM\EQ1-yyyy_MM-2.jpg','yyyy-MM-dd' with the record's date
                // filled in.
                vParam = "'" + escapaSql(value.equipamento) + "','" + escapaSql(value.faixa) + "'," + sST + ",'" + escapaSql(sFile) + "','" + dt.ToString("yyyy-MM-dd") + "'";

                string serverDB = System.Configuration.ConfigurationManager.AppSettings.Get("Servidor-MW").ToString();
                string catalogoDB = System.Configuration.ConfigurationManager.AppSettings.Get("Banco-MW").ToString();

                cmdBD.sqlConnectionString = "Data Source=" + serverDB + ";Initial Catalog=" + catalogoDB + ";Persist Security Info=True;" +
                                        "Password=<password>; User ID=<user>; Connection Timeout=360";

                // If opening fails, SError is logged and the close below still runs.
                if (cmdBD.abreConn())
                    cmdBD.ExecmdProc("UpdEnvio", vParam);
                else
                    ValidaDados.checaLog("Erro (abreConn): " + this.cmdBD.SError);

                cmdBD.fechaConn();
            }
            catch (Exception ex)
            {
                ValidaDados.checaLog("Erro (UpdEnvioOk): Parametro = " + vParam);
                ValidaDados.checaLog("Erro (UpdEnvioOk): " + ex.Message);
                return false;
            }

            return true;
        }
    }
}
