/*
 * Receives a posted traffic infraction record with a base64 image, checks it, records it in a
 * database through a stored procedure and saves the image under a folder derived from
 * configuration and the record's equipment and date. The reply is always a JSON object with
 * "codigo" (1 or -1) and "mensagem", sent with the chosen HTTP status. Every file path is checked
 * with dentroDaPasta before writing. SQL parameter lists are built as quoted text escaped by
 * sqlTexto. The shared cmdBD instance is reconfigured, opened and closed within each database
 * method. The saved request JSON and a monthly image copy are written on background threads that
 * the response does not wait for.
 */
using ModuloRadar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using webApiRestPro.Models;
using webApiRestPro.Services;
using webtnw;

namespace webApiRestPro.Controllers
{
    /// <summary>
    /// Each database helper sets cmdBD's connection string itself before opening, so calls on one
    /// instance must not overlap.
    /// </summary>
    public class InfracoesController : ApiController
    {
        private clsValbeTor cmdMw;
        /// <summary>
        /// checaJsonInfracoes returns an empty string when the record is acceptable, otherwise the
        /// message that Post wraps into the error reply.
        /// </summary>
        private ValidaOcr cmd = new ValidaOcr();
        /// <summary>
        /// Used by RegistraInfracoes, IniciaParam and updateEnvio; its SError text is what gets
        /// logged when opening or executing fails.
        /// </summary>
        ClasseDml cmdBD = new ClasseDml();

        // POST api/<controller>  //Envio Infração
        public async Task<HttpResponseMessage> Post([FromBody]Infracoes value)
        {
            string sRet = "";
            HttpStatusCode code = 0;
            JObject jobj ;
            byte[] bImagem;
            try
            {
                try
                {
                    // The flags are true only for the text "true" in any letter case. A missing
                    // key makes ToString throw, which the middle catch turns into a 400 reply.
                    bool bDebug = ConfigurationManager.AppSettings["Debug"].ToString().ToLower() == "true";
                    bool bSalvaJson = ConfigurationManager.AppSettings["SalvaJson"].ToString().ToLower() == "true";
                    bool bSalvaJsonErro = ConfigurationManager.AppSettings["SalvaJsonErro"].ToString().ToLower() == "true";
                    string sFuso = ConfigurationManager.AppSettings["Fuso"].ToString();
                    string sPathInfracao = ConfigurationManager.AppSettings["PathInfracao"].ToString();

                    // The model is serialized back to text so the validator can work on a JObject,
                    // and the same text is what the JSON log files receive.
                    string sJson = JsonConvert.SerializeObject(value);
                    jobj = JObject.Parse(sJson);
                    try
                    {
                        sRet = cmd.checaJsonInfracoes(jobj);
                        if (sRet == "")
                        {
                            string sURL = "";
                            string sKey = "";
                            string sLog = "";
                            bool bEnviOnline = false;

                            if (bDebug)
                                ValidaDados.checaLog("Inicia Param: " + value.equipamento + "/" + value.faixa);
                            string sRetRegistro = "";
                            {
                                // The "_" suffix makes GetDirectoryName return the folder that
                                // holds PathInfracao itself. For example, "D:\Inf\Img" gives
                                // "D:\Inf", which becomes the root that every per-equipment folder
                                // must stay under.
                                string sBaseInfracao = Path.GetDirectoryName(Path.GetFullPath(sPathInfracao + "_"));
                                // Builds the per-equipment, per-day folder, e.g. "D:\Inf\Img_" +
                                // equipamento + "\" + data with dashes turned into underscores. An
                                // equipamento holding "..\" can resolve outside the root and then
                                // fails the check below.
                                string sNomeImagem = sPathInfracao + "_" + value.equipamento + Path.DirectorySeparatorChar + value.data.Replace("-", "_");
                                bool bCaminhoValido = dentroDaPasta(sBaseInfracao, sNomeImagem);

                                try
                                {
                                    // The folder is created only when the path check passed, so a
                                    // rejected path never touches the disk before the "Dados
                                    // Inválidos" reply.
                                    if (bCaminhoValido && !Directory.Exists(sNomeImagem))
                                        Directory.CreateDirectory(sNomeImagem);
                                }
                                catch (Exception ex)
                                {
                                    code = HttpStatusCode.InternalServerError;
                                    sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: Acesso I/O Negado\"}";
                                    ValidaDados.checaLog("Erro (Post): " + sRet);
                                    return Request.CreateResponse(code, JObject.Parse(sRet));
                                }
                                
                                string sPastaImagem = sNomeImagem;
                                // The file name joins equipment, date without dashes, time without
                                // colons, lane and sequence, so resending the same record with the
                                // same sequence overwrites the same file.
                                sNomeImagem = sNomeImagem + Path.DirectorySeparatorChar + value.equipamento + value.data.Replace("-", "") +
                                    value.hora.Replace(":", "") + value.faixa + value.sequencia.ToString() + ".jpg";
                                // Second check keeps the composed file name inside the day folder.
                                // It is combined with the first result so either failure blocks
                                // the write.
                                bCaminhoValido = bCaminhoValido && dentroDaPasta(sPastaImagem, sNomeImagem);
                                if (!bCaminhoValido)
                                    sRetRegistro = "Dados Inválidos";

                                // The short-circuit keeps the database from being called when a
                                // path check failed. Only the bare file name is stored with the
                                // record.
                                if (bCaminhoValido && RegistraInfracoes(value, Path.GetFileName(sNomeImagem), ref sRetRegistro))
                                {
                                    if (bDebug)
                                        ValidaDados.checaLog("Registro: " + sRetRegistro);

                                    // Parsed with the current culture; it only feeds the JSON log
                                    // name. A format it cannot read throws into the inner catch
                                    // and gives a 500 reply.
                                    DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);

                                    byte[] bImg = Convert.FromBase64String(value.imagemBase64);

                                    bool bSalva = false;
                                    try
                                    {
                                        // Any existing file is removed first so the write replaces
                                        // it. A failed delete is ignored, and the write then
                                        // decides success.
                                        try { File.Delete(sNomeImagem); }
                                        catch { }
                                        File.WriteAllBytes(sNomeImagem, bImg);
                                        bSalva = true;
                                    }
                                    catch
                                    {
                                    }
                                    // Success is judged by the write itself, since write errors
                                    // are swallowed above.
                                    if (bSalva)
                                    {
                                        code = HttpStatusCode.OK;
                                        // JsonConvert.ToString quotes and escapes the procedure's
                                        // reply so the text stays a valid JSON string when parsed
                                        // for the response.
                                        sRet = "{\"codigo\":1,\"mensagem\":" + JsonConvert.ToString(sRetRegistro) + "}";
                                        if (bDebug)
                                            ValidaDados.checaLog("Imagem Salva:" + sNomeImagem);

                                        if (bSalvaJson)
                                        {
                                            string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                            DateTime dDH = DateTime.Now;
                                            // Pads the milliseconds to four digits: 7 becomes
                                            // "00007" and then "0007", and 123 becomes "0000123"
                                            // and then "0123". This keeps names of requests within
                                            // the same second apart.
                                            var sMili = "0000" + dDH.Millisecond.ToString();
                                            sMili = sMili.Substring(sMili.Length - 4, 4);
                                            string sNome = sDir + "FluxoMw_" + value.equipamento + dt.ToString("yyyy-MM-dd_HH_mm_ss_")
                                                + sMili + "_" + value.faixa + "_" + value.placa + ".json";
                                            // A background thread does not keep the process alive,
                                            // and the response is sent without waiting for the
                                            // file.
                                            Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, sJson));
                                            thEnvioE.Priority = ThreadPriority.Normal;
                                            thEnvioE.IsBackground = true;
                                            thEnvioE.Start();
                                        }
                                    }
                                    else
                                    {
                                        sLog = "Não foi possivel Salvar Imagem";
                                        code = HttpStatusCode.InternalServerError;
                                        // The "Erro: " prefix is removed before being added again,
                                        // so the message carries it only once.
                                        sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sLog.Replace("Erro: ","")) + "}";
                                        if (code != HttpStatusCode.ServiceUnavailable)
                                        {
                                            ValidaDados.checaLog("Envio: " + value.equipamento + "/" + value.faixa);
                                            ValidaDados.checaLog("Retorno  : " + sRetRegistro);
                                            ValidaDados.checaLog("Erro : " + sLog);
                                            if (bSalvaJsonErro) 
                                            {
                                                string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                                DateTime dDH = DateTime.Now;
                                                var sMili = "0000" + dDH.Millisecond.ToString();
                                                sMili = sMili.Substring(sMili.Length - 4, 4);
                                                string sNome = sDir + "FluxoMw_" + value.equipamento + "_" + dt.ToString("yyyy-MM-dd_HH_mm_ss_")
                                                    + sMili + "_" + value.faixa + "_" + value.placa + ".json";
                                                ValidaDados.checaLog("Json : " + sNome);
                                                Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, sJson));
                                                thEnvioE.Priority = ThreadPriority.Normal;
                                                thEnvioE.IsBackground = true;
                                                thEnvioE.Start();
                                            }
                                        }
                                        else
                                        {
                                            ValidaDados.checaLog("Envio: " + value.equipamento + "/" + value.faixa);
                                            ValidaDados.checaLog("Retorno  : " + sRetRegistro);
                                            ValidaDados.checaLog(sLog);

                                        }

                                        ValidaDados.checaLog("-----------------------------------------");

                                    }

                                    try
                                    {
                                        // An empty SalvaImagem setting turns the monthly copy off.
                                        // A missing key throws on ToString and the empty catch
                                        // skips the copy.
                                        string sDir = ConfigurationManager.AppSettings["SalvaImagem"].ToString();
                                        if (sDir != "")
                                        {
                                            Thread thEnvioI = new Thread(() => gravaImagem(sDir, value));
                                            thEnvioI.Priority = ThreadPriority.Normal;
                                            thEnvioI.IsBackground = true;
                                            thEnvioI.Start();
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // Drops the decoded bytes before the reply is built.
                                    bImg = null;
                                }
                                else
                                {
                                    // Reached when a path check failed ("Dados Inválidos") or the
                                    // database did not answer with OK; sRetRegistro then holds that text
                                    // or the procedure's reply.
                                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRetRegistro) + "}";
                                    code = HttpStatusCode.BadRequest;

                                    // SError from the last database call is logged even when the
                                    // failure came from the path check.
                                    ValidaDados.checaLog("Erro (BD): " + cmdBD.SError);
                                    ValidaDados.checaLog("Erro (Post): Erro Equipamento");
                                    if (bSalvaJsonErro)
                                    {
                                        DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);
                                        string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                        DateTime dDH = DateTime.Now;
                                        var sMili = "0000" + dDH.Millisecond.ToString();
                                        sMili = sMili.Substring(sMili.Length - 4, 4);
                                        string sNome = sDir + "FluxoMw_" + value.equipamento + "_" + dt.ToString("yyyy-MM-dd_HH_mm_ss_")
                                            + sMili + "_" + value.faixa + "_" + value.placa + ".json";
                                        ValidaDados.checaLog("Json : " + sNome);
                                        Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, sJson));
                                        thEnvioE.Priority = ThreadPriority.Normal;
                                        thEnvioE.IsBackground = true;
                                        thEnvioE.Start();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Validation failed: sRet still holds the validator's message, which
                            // becomes the 400 reply text.
                            sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                            code = HttpStatusCode.BadRequest;
                            ValidaDados.checaLog("Erro (Post): " + sRet);
                            if (bSalvaJsonErro)
                            {
                                try
                                {
                                    // A date or time that cannot be parsed throws here, and the
                                    // empty catch then skips saving the JSON. This keeps the 400
                                    // reply unchanged.
                                    DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);
                                    string sDir = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                                    DateTime dDH = DateTime.Now;
                                    var sMili = "0000" + dDH.Millisecond.ToString();
                                    sMili = sMili.Substring(sMili.Length - 4, 4);
                                    // Unlike the other error logs, the name uses the current time
                                    // rather than the record's time.
                                    string sNome = sDir + "FluxoMw_" + value.equipamento + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss_")
                                        + sMili + "_" + value.faixa + "_" + value.placa + ".json";
                                    ValidaDados.checaLog("Json : " + sNome);
                                    Thread thEnvioE = new Thread(() => gravaArquivoJ(sNome, sJson));
                                    thEnvioE.Priority = ThreadPriority.Normal;
                                    thEnvioE.IsBackground = true;
                                    thEnvioE.Start();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Catches failures after validation started, such as a bad base64 image or
                        // date, and reports them as 500.
                        sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + e.Message) + "}";
                        code = HttpStatusCode.InternalServerError;
                        ValidaDados.checaLog("Erro (Post): " + sRet);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures while reading settings or reshaping the JSON, reported as
                    // 400.
                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + ex.Message) + "}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception ex)
            {
                // Reached only when an exception escapes the inner handlers. The image is decoded
                // again here to choose between 500 and 400.
                bImagem = Convert.FromBase64String(value.imagemBase64);
                if (bImagem != null && value != null)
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
                string sJson = JsonConvert.SerializeObject(value);
                ValidaDados.checaLog("Erro (value): " + sJson);
            }

            // Every branch leaves sRet as a complete JSON object text, so it is parsed back to
            // send a JSON body instead of a string.
            jobj = JObject.Parse(sRet);
            return Request.CreateResponse(code, jobj);
        }

        /// <summary>
        /// Writes the JSON text only when the name lies under pathJson\Logs\, replacing any file of
        /// that name. Failures are logged with just the file name and message and are never
        /// rethrown, since this runs on a background thread.
        /// </summary>
        private static void gravaArquivoJ(string sNome, string sLista)
        {
            try
            {
                string sBase = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                if (!dentroDaPasta(sBase, sNome))
                {
                    ValidaDados.checaLog("Erro (gravaArquivoJ): Nome Inválido");
                    return;
                }
                try { if (File.Exists(sNome)) File.Delete(sNome); } catch { }
                File.WriteAllText(sNome, sLista);
            }
            catch (Exception ex)
            {
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + Path.GetFileName(sNome));
                ValidaDados.checaLog("Erro (gravaArquivoJ): " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps one image per equipment, lane and month, e.g. folder "yyyyMM" with file
        /// equipamento-"yyyy_MM"-faixa.jpg, so each new record overwrites the previous one for that
        /// month. The date comes from the record, not the clock.
        /// </summary>
        private static void gravaImagem(string sDir, Infracoes value)
        {
            string sFile = "";
            try
            {
                try
                {
                    // An empty argument falls back to the setting, and an empty setting ends the
                    // copy silently.
                    if (sDir == "") sDir = ConfigurationManager.AppSettings["SalvaImagem"].ToString();
                    if (sDir == "") return;
                    DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);

                    sDir = sDir + Path.DirectorySeparatorChar + dt.ToString("yyyyMM") + Path.DirectorySeparatorChar;

                    string sArquivo = sDir + Path.DirectorySeparatorChar + value.equipamento + "-" + dt.ToString("yyyy_MM") + "-" + value.faixa + ".jpg";
                    // The file must resolve inside the month folder. Otherwise nothing is created
                    // or written.
                    if (!dentroDaPasta(sDir, sArquivo)) return;

                    if (!Directory.Exists(sDir))
                        Directory.CreateDirectory(sDir);

                    sFile = sArquivo;
                    if (File.Exists(sFile)) File.Delete(sFile);
                    File.WriteAllBytes(sFile, Convert.FromBase64String(value.imagemBase64));
                }
                catch (Exception ex)
                {
                    // Errors whose message mentions "used" (file in use) are not recorded. Others
                    // are written beside the image as name_erro.txt. If the failure came before
                    // sFile was set, that write throws into the outer empty catch.
                    if (!ex.Message.Contains("used"))
                        File.WriteAllText(sFile.Replace(".jpg", "_erro.txt"), ex.Message);
                }
            }
            catch
            {
            }
            
        }

        /// <summary>
        /// Returns true only when the procedure's reply contains "OK". The reply text goes back
        /// through sRet for the response message.
        /// </summary>
        private bool RegistraInfracoes(Infracoes value, string sImagem, ref string sRet)
        {
            string sParam = "";
            try
            {
                // Seventeen values are sent as one quoted, comma-separated list in the fixed order
                // the procedure reads them. sequencia and totalFinal are quoted too, but they are
                // numbers and are not escaped.
                sParam = "'" + sqlTexto(value.equipamento) + "','" + sqlTexto(value.data) + "','" + sqlTexto(value.hora) + "','" + sqlTexto(value.vMedido) + "','" + sqlTexto(value.LimiteLocal) + "','" + sqlTexto(value.vConsiderada);
                sParam += "','" + sqlTexto(value.tipo) + "','" + sqlTexto(value.afericao) + "','" + sqlTexto(value.certificado) + "','" + sqlTexto(value.faixa) + "','" + sqlTexto(sImagem) + "','" + value.sequencia.ToString();
                sParam += "','" + sqlTexto(value.Local) + "','" + sqlTexto(value.placa) + "','" + sqlTexto(value.enquadramento) + "','" + sqlTexto(value.flagFinal) + "','" + value.totalFinal.ToString() + "'";

                string servidor = ConfigurationManager.AppSettings["Servidor"].ToString();
                string banco = ConfigurationManager.AppSettings["Banco"].ToString();
                cmdBD.sqlConnectionString = "Data Source=" + servidor + ";Initial Catalog="
                                            + banco + ";Persist Security Info=True;Password=<senha>; User ID=<usuario>; Connection Timeout=360";

                // Starts at "-1" so a failed open gives a reply without "OK" and a false result.
                sRet = "-1";
                if (cmdBD.abreConn())
                    sRet = cmdBD.Exevalue("RegInfracoesWExt", sParam);
                else
                    ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);

                // Closed on both paths before the result is judged.
                cmdBD.fechaConn();

                bool bRet = sRet.Contains("OK");
                if(!bRet){
                    ValidaDados.checaLog("Erro (RetBD): sRet = " + sParam);
                    ValidaDados.checaLog("Erro (RetBD): sRet = " + sRet);
                }
                return bRet;
            }
            catch (Exception ex)
            {
                // An exception returns false and leaves sRet as it was at that moment: the
                // caller's value, "-1" or the reply.
                ValidaDados.checaLog("Erro (IniciaParam): Parametro = " + sParam);
                return false;
            }
        }        
        /// <summary>
        /// Reads the first row of SelLaneKey for the given equipment and lane: server URL, lane
        /// key, and an online-send flag that is true for "s" in either case. Returns true only when
        /// both URL and key are non-empty. An empty result makes Rows[0] throw, which the catch
        /// turns into false.
        /// </summary>
        private bool IniciaParam(Infracoes value, ref string sURL, ref string sKey, ref bool bEnviOnline)
        {
            string sParam = "";
            try
            {
                sParam = "'" + sqlTexto(value.equipamento) + "','" + sqlTexto(value.faixa) + "'";

                string servidor = ConfigurationManager.AppSettings["Servidor"].ToString();
                string banco = ConfigurationManager.AppSettings["Banco"].ToString();
                cmdBD.sqlConnectionString = "Data Source=" + servidor + ";Initial Catalog="
                                            + banco + ";Persist Security Info=True;Password=<senha>; User ID=<usuario>; Connection Timeout=360";
                if (cmdBD.abreConn())
                {
                    using (DataSet dsLane = cmdBD.Execsel("SelLaneKey", sParam, false))
                    {
                        sURL = dsLane.Tables[0].Rows[0]["UrlServer"].ToString();
                        sKey = dsLane.Tables[0].Rows[0]["LaneKey"].ToString();
                        bEnviOnline = dsLane.Tables[0].Rows[0]["EnvOnline"].ToString().ToLower() == "s";
                    }
                }
                else
                    ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);

                cmdBD.fechaConn();
                if (sURL == "")
                    ValidaDados.checaLog("Erro (endPoint): Url Indisponível = " + sParam);

                if (sKey == "")
                    ValidaDados.checaLog("Erro (LaneKey): KeyIndisponível = " + sParam);

                return sURL != "" && sKey != "";
            }
            catch (Exception ex)
            {
                ValidaDados.checaLog("Erro (IniciaParam): Parametro = " + sParam);
                return false;
            }
        }        
        /// <summary>
        /// Reports a send status for the monthly image to a second database named by Servidor-MW
        /// and Banco-MW. The file path is rebuilt relative to gravaImagem's base, e.g.
        /// "\yyyyMM\equipamento-yyyy_MM-faixa.jpg".
        /// </summary>
        private bool updateEnvio(string sST, Infracoes value)
        {
            string sParam = "";
            try
            {
                DateTime dt = Convert.ToDateTime(value.data + " " + value.hora);
                string sDir = "\\" + dt.ToString("yyyyMM");
                string sFile = sDir + "\\" + value.equipamento + "-" + dt.ToString("yyyy_MM") + "-" + value.faixa + ".jpg";
          
                // sST is placed without quotes, so it must already be a valid SQL literal. The
                // date is sent as "yyyy-MM-dd".
                sParam = "'" + sqlTexto(value.equipamento) + "','" + sqlTexto(value.faixa) + "'," + sST + ",'" + sqlTexto(sFile) + "','" + dt.ToString("yyyy-MM-dd") + "'";

                string servidor = ConfigurationManager.AppSettings["Servidor-MW"].ToString();
                string banco = ConfigurationManager.AppSettings["Banco-MW"].ToString();
                cmdBD.sqlConnectionString = "Data Source=" + servidor + ";Initial Catalog="
                                            + banco + ";Persist Security Info=True;Password=<senha>; User ID=<usuario>; Connection Timeout=360";

                if (cmdBD.abreConn())
                    cmdBD.ExecmdProc("UpdEnvio", sParam);
                else
                    ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);

                cmdBD.fechaConn();

            }
            catch (Exception ex)
            {
                ValidaDados.checaLog("Erro (UpdEnvioOk): Parametro = " + sParam);
                ValidaDados.checaLog("Erro (UpdEnvioOk): " + ex.Message);
                return false;
            }

            // Returns true whenever no exception was thrown, whatever the procedure did or whether
            // the connection opened.
            return true;
        }        

        /// <summary>
        /// Doubles single quotes so a value stays inside its quoted SQL literal: "a'b" becomes
        /// "a''b". Null becomes an empty string.
        /// </summary>
        private static string sqlTexto(object valor)
        {
            return valor == null ? "" : valor.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Resolves both paths to full form, with backslashes turned into the platform separator,
        /// and compares them as text ignoring case. The base always ends in a separator, so
        /// "C:\img" becomes "C:\img\" and "C:\img2\x" does not match. An empty base means the
        /// current directory.
        /// </summary>
        private static bool dentroDaPasta(string sBase, string sCaminho)
        {
            string sRaiz = Path.GetFullPath(string.IsNullOrEmpty(sBase) ? "." : sBase.Replace('\\', Path.DirectorySeparatorChar));
            if (!sRaiz.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sRaiz += Path.DirectorySeparatorChar;
            return Path.GetFullPath(sCaminho.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(sRaiz, StringComparison.OrdinalIgnoreCase);
        }

    }
}
