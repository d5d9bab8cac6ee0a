/*
 * Validates plate requests that arrive as JSON text and answers with a JSON string of codigo,
 * mensagem and placa. A request first passes through analisaJsonPlaca, which checks that placa and
 * key exist and then checks their format. Then Valcmd or ValcmdV2 runs a named procedure, either
 * on SQL Server when the Servidor setting is non-empty, or through ClsPlacasSQLLight otherwise.
 * Failures travel as text: database errors become strings starting with "Erro BD:", and callers
 * detect them by searching for "Erro". Every public method leaves the status code at OK, so errors
 * show only inside the JSON body.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;
using webtnw;
using webApiRestPro.Models;
using ClassPlacasSQLLight;

namespace webApiRestPro.Services
{
    public class ValidaDados
    {
        /// <summary>
        /// One helper per ValidaDados instance. Valcmd and ValcmdV2 reconfigure and reopen it on
        /// every call and close it in their finally blocks.
        /// </summary>
        ClasseDml cmd = new ClasseDml();
   
        /// <summary>
        /// Both settings are read once, when the object is constructed; if either setting is
        /// missing, ToString throws there. An empty Servidor sends every procedure call to the
        /// ClsPlacasSQLLight path.
        /// </summary>
        private string sServidorSql = ConfigurationManager.AppSettings["Servidor"].ToString();
        private string sBancoSql = ConfigurationManager.AppSettings["Banco"].ToString();

        /// <summary>
        /// Runs procedure sProc with an already quoted parameter string and returns its result as
        /// text. Callers pass the plate as 'ABC1234', with inner quotes doubled. The SQL Server
        /// path hands that string on unchanged, while the local path strips every quote, so 'O''X'
        /// becomes OX. On the local path, a name other than the three handled ones returns an empty
        /// string. Any exception becomes "Erro BD: " plus its message instead of propagating.
        /// </summary>
        public string Valcmd(string sProc, string sParam)
        {
            string sRetorno = "";
            try
            {
                
                    if (sServidorSql != "")
                {
                    //captura valor retornado da procedure
                    cmd.sqlConnectionString = "Data Source=" + sServidorSql + ";Initial Catalog=" + sBancoSql + ";Persist Security Info=True;Password=YOUR_DB_PASSWORD; User ID=YOUR_DB_USER; Connection Timeout=360";
                    cmd.abreConn();
                    sRetorno = cmd.Exevalue(sProc, sParam);
                }
                else
                {
                    if (sProc == "ValidaVeic" )
                        sRetorno = ClsPlacasSQLLight.ChecaPlacaVw(sParam.Replace("'", ""));

                    if (sProc == "CadastraVeic")
                        sRetorno = ClsPlacasSQLLight.CadPlaca(sParam.Replace("'", ""));

                    if (sProc == "DeletaVeic")
                        sRetorno = ClsPlacasSQLLight.Delete(sParam.Replace("'", ""));

                    
                }
                   
            }
            catch(Exception ex)
            {
                sRetorno = "Erro BD: "+ex.Message;
            }
            finally
            {
                // Closing runs even when the local path never opened a connection, so close
                // failures are swallowed and sRetorno is kept as it was.
                try
                {
                    cmd.fechaConn(); // Fecha conexão com o banco de dados caso ela esteja aberta      
                }
                catch (Exception) { }
                
            }
            return sRetorno;
        }

        /// <summary>
        /// Works like Valcmd, but the plate goes to SQL Server as a one-element object array. sData
        /// is used only by the local ChecaPlacaVwV2 lookup, and ValidaVeic is the only name handled
        /// locally.
        /// </summary>
        public string ValcmdV2(string sProc, string sPlaca, string sData)
        {
            string sRetorno = "";
            try
            {

                if (sServidorSql != "")
                {
                    cmd.sqlConnectionString = "Data Source=" + sServidorSql + ";Initial Catalog=" + sBancoSql + ";Persist Security Info=True;Password=YOUR_DB_PASSWORD; User ID=YOUR_DB_USER; Connection Timeout=360";
                    cmd.abreConn();
                    sRetorno = cmd.Exevalue(sProc, new object[] { sPlaca });
                }
                else
                {
                    if (sProc == "ValidaVeic")
                        sRetorno = ClsPlacasSQLLight.ChecaPlacaVwV2(sPlaca, sData);

                }

            }
            catch (Exception ex)
            {
                sRetorno = "Erro BD: " + ex.Message;
            }
            finally
            {
                try
                {
                    cmd.fechaConn(); // Fecha conexão com o banco de dados caso ela esteja aberta      
                }
                catch { }

            }
            return sRetorno;
        }

        /// <summary>
        /// Returns the JSON answer for a plate check. If analisaJsonPlaca reports a problem, its
        /// ready-made -1 answer is logged with the key masked and returned unchanged. Otherwise the
        /// plate is looked up through Valcmd.
        /// </summary>
        public string validaRegistroPlaca(string sJson, ref System.Net.HttpStatusCode code)
        {
            var retorno = analisaJsonPlaca(sJson, ref code);

            
            if (retorno == "")
            {
                JObject jSon = JObject.Parse(sJson);
                string sPlaca = "";
                // If placa cannot be read, the lookup goes ahead with an empty plate. A placa
                // given as JSON null reads as an empty string.
                try
                {
                    sPlaca = jSon["placa"].ToString();
                }
                catch
                {
                }

                string strMensagem = "Sucesso";
                code = System.Net.HttpStatusCode.OK;

                // Doubling each quote and wrapping the value in quotes builds the parameter text
                // Valcmd expects; for example, ABC1234 becomes 'ABC1234'.
                string sRetorno = Valcmd("ValidaVeic", "'" + sPlaca.Replace("'", "''") + "'");

                // The procedure's result is inserted unquoted as codigo, so a result of 1 gives
                // {"codigo":1,"mensagem":"Sucesso","placa":"ABC1234"}. Any result containing Erro
                // gives codigo -1, with that text as mensagem.
                if (!sRetorno.Contains("Erro"))
                    retorno = "{\"codigo\":" + sRetorno + ",\"mensagem\":\"" + strMensagem + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                else
                    retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + sRetorno + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";

                return retorno;
            }
            else
            {
                checaLog("Erro (analisaJson): " + retorno);
                checaLog("Erro (Json): " + ocultaKey(sJson));
                return retorno;
            }
        }

        /// <summary>
        /// No JSON validation runs here, because the model is already bound. Only Placa and the
        /// date part of DataPesquisa reach ValcmdV2, and the answer has the same shape as in
        /// validaRegistroPlaca.
        /// </summary>
        public string validaRegistroPlacaV2(PlacaModel model, ref System.Net.HttpStatusCode code)
        {
            var retorno = string.Empty;

                string strMensagem = "Sucesso";
                code = System.Net.HttpStatusCode.OK;

                string sRetorno = ValcmdV2("ValidaVeic", model.Placa, model.DataPesquisa.ToString("yyyy-MM-dd"));

                if (!sRetorno.Contains("Erro"))
                    retorno = "{\"codigo\":" + sRetorno + ",\"mensagem\":\"" + strMensagem + "\"" + ",\"placa\":" + JsonConvert.ToString(model.Placa) + "}";
                else
                    retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + sRetorno + "\"" + ",\"placa\":" + JsonConvert.ToString(model.Placa) + "}";

                return retorno;
        }
        /// <summary>
        /// Same flow as validaRegistroPlaca, but it runs DeletaVeic; on success, codigo is whatever
        /// the procedure returned.
        /// </summary>
        public string deleteRegistroPlaca(string sJson, ref System.Net.HttpStatusCode code)
        {
            var retorno = analisaJsonPlaca(sJson, ref code);

            if (retorno == "")
            {
                JObject jSon = JObject.Parse(sJson);
                string sPlaca = "";
                try
                {
                    sPlaca = jSon["placa"].ToString();
                }
                catch
                {
                }

                string strMensagem = "Sucesso";
                code = System.Net.HttpStatusCode.OK;

                string sRetorno = Valcmd("DeletaVeic", "'" + sPlaca.Replace("'", "''") + "'");

                if (!sRetorno.Contains("Erro"))
                    retorno = "{\"codigo\":" + sRetorno + ",\"mensagem\":\"" + strMensagem + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                else
                    retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + sRetorno + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";

                return retorno;
            }
            else
            {
                checaLog("Erro (analisaJson): " + retorno);
                checaLog("Erro (Json): " + ocultaKey(sJson));
                return retorno;
            }
        }

        /// <summary>
        /// Same flow as validaRegistroPlaca, running CadastraVeic to register the plate.
        /// </summary>
        public string cadastraRegistroPlaca(string sJson, ref System.Net.HttpStatusCode code)
        {
            var retorno = analisaJsonPlaca(sJson, ref code);

            if (retorno == "")
            {
                JObject jSon = JObject.Parse(sJson);
                string sPlaca = "";
                try
                {
                    sPlaca = jSon["placa"].ToString();
                }
                catch
                {
                }

                string strMensagem = "Sucesso";
                code = System.Net.HttpStatusCode.OK;

                string sRetorno = Valcmd("CadastraVeic", "'" + sPlaca.Replace("'", "''") + "'");

                if (!sRetorno.Contains("Erro"))
                    retorno = "{\"codigo\":" + sRetorno + ",\"mensagem\":\"" + strMensagem + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                else
                    retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + sRetorno + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";

                return retorno;
            }
            else
            {
                checaLog("Erro (analisaJson): " + retorno);
                checaLog("Erro (Json): " + ocultaKey(sJson));
                return retorno;
            }
        }

        /// <summary>
        /// Saves vehicle JSON to a text file whose name is built from the reading, and returns true
        /// only if the file exists afterwards. It needs dataHora, placa, velocidade and
        /// camera.numero. If any is missing, the read throws, the error is logged with the key
        /// masked, and the method returns false.
        /// </summary>
        private static Boolean gravaArquivo(string sJson)
        {
            try
            {
                string pathVeiculos = ConfigurationManager.AppSettings["pathJson"];

                string pastaProcessar = pathVeiculos + "\\Json\\";
                string nomeArquivo = "";

                if (!System.IO.Directory.Exists(pastaProcessar))
                    System.IO.Directory.CreateDirectory(pastaProcessar);

                string pastaBase = System.IO.Path.GetFullPath(pastaProcessar).TrimEnd('\\', '/');

                JObject jSon = JObject.Parse(sJson);

                // Name parts are joined with #. In dataHora, colons become _ and spaces become #,
                // and in velocidade, commas become _. For placa ABC1234, velocidade 62,5 and
                // camera 7, the name ends in #ABC1234#62_5#7#.txt after the dataHora part.
                nomeArquivo = "#" + jSon["dataHora"].ToString().Replace(":", "_").Replace(" ", "#");
                pastaProcessar = pastaProcessar + nomeArquivo;
                nomeArquivo = "#" + jSon["placa"].ToString();
                pastaProcessar = pastaProcessar + nomeArquivo;
                nomeArquivo = "#" + jSon["velocidade"].ToString().Replace(",", "_");
                pastaProcessar = pastaProcessar + nomeArquivo;
                nomeArquivo = "#" + jSon["camera"]["numero"].ToString();
                pastaProcessar = pastaProcessar + nomeArquivo + "#.txt";

                // The full path is resolved and its folder compared with the base folder. A name
                // whose parts contain separators or .. resolves somewhere else; that mismatch
                // throws and ends in the catch below.
                string caminhoCompleto = System.IO.Path.GetFullPath(pastaProcessar);
                if (!string.Equals(System.IO.Path.GetDirectoryName(caminhoCompleto), pastaBase, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Nome de arquivo inválido");
                pastaProcessar = caminhoCompleto;

                // Any earlier file with the same name is removed first. A failed delete is
                // ignored, and WriteAllText then overwrites the file anyway.
                try
                {
                    System.IO.File.Delete(pastaProcessar);
                }
                catch
                {
                }

                System.IO.File.WriteAllText(pastaProcessar, sJson);
                return System.IO.File.Exists(pastaProcessar);
            }
            catch (Exception e)
            {
                checaLog("Erro (gravaArquivo): " + e.Message);
                checaLog("Erro (Json): " + ocultaKey(sJson));
            }
            return false;

        }

        /// <summary>
        /// Appends one line to LogMw_yyyyMMdd.txt in the Logs subfolder of pathJson, creating the
        /// folder if needed, so each day starts a new file. Every failure is swallowed, so logging
        /// cannot break a request.
        /// </summary>
        public static void checaLog(string sMsg)
        {
            try
            {
                string arquivo = "LogMw_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
                string pathVeiculos = ConfigurationManager.AppSettings["pathJson"];

                string pastaProcessar = pathVeiculos + "\\Logs\\";

                if (!System.IO.Directory.Exists(pastaProcessar))
                    System.IO.Directory.CreateDirectory(pastaProcessar);

                pastaProcessar = pastaProcessar + arquivo;

                // Pads the milliseconds to three digits. For 7, the text is 0007 and its last
                // three characters give 007; for 123, the text is 000123 and the result stays 123.
                string strTemp = "000" + System.DateTime.Now.Millisecond.ToString();

                strTemp = strTemp.Substring(strTemp.Length - 3, 3);

                string sMsgLog = string.Format("{0:HH:mm:ss}", DateTime.Now) + "." + strTemp + " - " + sMsg;

                // On .NET Framework, Encoding.Default is the system's default code page, so how
                // accented text is stored depends on the server's settings.
                using (System.IO.StreamWriter log = new System.IO.StreamWriter(pastaProcessar, true, Encoding.Default))
                {
                    log.WriteLine(sMsgLog);
                    log.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the same timestamp prefix and passes the line to checaLog, which adds its own
        /// prefix, so each entry written this way carries two timestamps.
        /// </summary>
        private static void GravaLog(string Line)
        {
            try
            {
                string strTemp = "000" + System.DateTime.Now.Millisecond.ToString();
                strTemp = strTemp.Substring(strTemp.Length - 3, 3);

                string sMsgLog = string.Format("{0:HH:mm:ss}", DateTime.Now) + "." + strTemp + " - " + Line;

                checaLog(sMsgLog);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the key value with *** before JSON is logged and returns the JSON in compact
        /// form. Text that is not valid JSON comes back unchanged, with the key included.
        /// </summary>
        private static string ocultaKey(string sJson)
        {
            try
            {
                JObject jSon = JObject.Parse(sJson);
                if (jSon["key"] != null)
                    jSon["key"] = "***";
                return jSon.ToString(Formatting.None);
            }
            catch
            {
                return sJson;
            }
        }

        /// <summary>
        /// Returns an empty string when the request is usable, or a complete answer with codigo -1.
        /// First, checaCamposPlaca reports missing fields or JSon Inválido!. Then placa must pass
        /// validaPlaca and key must pass validaKey. If this second stage throws, the error is
        /// logged and the empty string is still returned, so callers go on with the lookup.
        /// </summary>
        private static string analisaJsonPlaca(string sJson, ref System.Net.HttpStatusCode code)
        {
            string retorno = "";
            var strok = checaCamposPlaca(sJson);

            string sPlaca = "";

            if (strok != "")
            {
                code = System.Net.HttpStatusCode.OK;

                // A JSon Inválido! result means placa cannot be read, so the answer keeps an empty
                // placa. For missing fields, the plate is still read if it is present.
                if (strok.Contains("JSon"))
                    retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + strok + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                else
                {
                    try
                    {
                        JObject jSon = JObject.Parse(sJson);
                        sPlaca = jSon["placa"].ToString();
                    }
                    catch
                    {
                    }

                    retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + strok + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                }

            }
            else
            {
                try
                {
                    strok = "";

                    JObject jSon = JObject.Parse(sJson);

                    string sValor = jSon["placa"].ToString();
                    if (!validaPlaca(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " Placa Inválida";
                    sValor = jSon["key"].ToString();
                    if (!validaKey(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " key Inválida " + sValor;

                    if (strok != "")
                    {
                        code = System.Net.HttpStatusCode.OK;

                        sPlaca = "";
                        try
                        {
                            sPlaca = jSon["placa"].ToString();
                        }
                        catch
                        {
                        }

                        retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + strok + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                    }
                }
                catch (Exception e)
                {
                    checaLog("Erro (analisaJsonPlaca): " + e.Message);
                    checaLog("Erro (Json): " + ocultaKey(sJson));
                }
            }

            return retorno;
        }

        /// <summary>
        /// Full vehicle version of analisaJsonPlaca, built on checaCampos. It answers with codigo 3
        /// for unparsable JSON, 1 for missing fields and -1 for invalid values. It checks the placa
        /// format, that velocidade and the camera numero, latitude and longitude are numeric, that
        /// dataHora parses as a date, and the key.
        /// </summary>
        private static string analisaJson(string sJson, ref System.Net.HttpStatusCode code)
        {
            string retorno = "";
            var strok = checaCampos(sJson);

            string sPlaca = "";

            if (strok != "")
            {
                code = System.Net.HttpStatusCode.OK;

                if (strok.Contains("JSon"))
                    retorno = "{\"codigo\":" + "3" + ",\"mensagem\":\"" + strok + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                else
                {
                    try
                    {
                        JObject jSon = JObject.Parse(sJson);
                        sPlaca = jSon["placa"].ToString();
                    }
                    catch
                    {
                    }

                    retorno = "{\"codigo\":" + "1" + ",\"mensagem\":\"" + strok + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                }

            }
            else
            {
                try
                {
                    strok = "";

                    JObject jSon = JObject.Parse(sJson);

                    string sValor = jSon["placa"].ToString();
                    if (!validaPlaca(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " Placa Inválida";
                    sValor = jSon["velocidade"].ToString();
                    if (!validaNumero(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " velocidade Inválida";
                    sValor = jSon["dataHora"].ToString();
                    if (!validaData(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " dataHora Inválida";
                    sValor = jSon["key"].ToString();
                    if (!validaKey(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " key Inválida";
                    sValor = jSon["camera"]["numero"].ToString();
                    if (!validaNumero(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " numero Inválida";
                    sValor = jSon["camera"]["latitude"].ToString();
                    if (!validaNumero(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " latitude Inválida";
                    sValor = jSon["camera"]["longitude"].ToString();
                    if (!validaNumero(sValor))
                        strok = strok + (strok != "" ? ";" : "") + " longitude Inválida";


                    if (strok != "")
                    {
                        code = System.Net.HttpStatusCode.OK;

                        sPlaca = "";
                        try
                        {
                            sPlaca = jSon["placa"].ToString();
                        }
                        catch
                        {
                        }

                        retorno = "{\"codigo\":" + "-1" + ",\"mensagem\":\"" + strok + "\"" + ",\"placa\":" + JsonConvert.ToString(sPlaca) + "}";
                    }
                }
                catch (Exception e)
                {
                    checaLog("Erro (analisaJson): " + e.Message);
                    checaLog("Erro (Json): " + ocultaKey(sJson));
                }
            }

            return retorno;
        }

        /// <summary>
        /// Exact, case-sensitive comparison with a fixed literal, with no trimming.
        /// </summary>
        private static Boolean validaKey(string svalor)
        {
            return (svalor == "YOUR_API_KEY");
        }

        private static Boolean validaNumero(string svalor)
        {
            try
            {
                var x = Convert.ToDouble(svalor);

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Same approach for dates through Convert.ToDateTime, so the accepted formats also follow
        /// the current culture.
        /// </summary>
        private static Boolean validaData(string svalor)
        {
            try
            {
                var x = Convert.ToDateTime(svalor);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports which of placa and key are absent. For a missing property the indexer returns
        /// null, ToString throws, and the matching Falta message is added. A property present as
        /// JSON null reads as empty and passes. Unparsable text gives JSon Inválido!, which
        /// analisaJsonPlaca recognises by its JSon substring.
        /// </summary>
        private static string checaCamposPlaca(string sJson)
        {
            string sValor = "";
            string retorno = "";
            try
            {
                JObject jSon = JObject.Parse(sJson);

                try
                {
                    sValor = jSon["placa"].ToString();
                }
                catch
                {
                    retorno = retorno + "Falta Placa";
                }
                try
                {
                    sValor = jSon["key"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta key";
                }
            }
            catch (Exception e)
            {
                checaLog("Erro (checaCamposPlaca): " + e.Message);
                checaLog("Erro (Json): " + ocultaKey(sJson));
                retorno = "JSon Inválido!";
            }

            return retorno;
        }

        /// <summary>
        /// Checks that every field analisaJson reads is present, plus empresa, which only this
        /// check requires. key is probed twice, so a missing key adds Falta key twice. If the
        /// camera object is absent, all three camera probes fail.
        /// </summary>
        private static string checaCampos(string sJson)
        {
            string sValor = "";
            string retorno = "";
            try
            {
                JObject jSon = JObject.Parse(sJson);

                try
                {
                    sValor = jSon["placa"].ToString();
                }
                catch
                {
                    retorno = retorno + "Falta Placa";
                }
                try
                {
                    sValor = jSon["velocidade"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta velocidade";
                }
                try
                {
                    sValor = jSon["dataHora"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta dataHora";
                }
                try
                {
                    sValor = jSon["key"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta key";
                }
                try
                {
                    sValor = jSon["empresa"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta empresa";
                }
                try
                {
                    sValor = jSon["key"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta key";
                }
                try
                {
                    sValor = jSon["camera"]["numero"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta Cam numero";
                }
                try
                {
                    sValor = jSon["camera"]["latitude"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta Cam latitude";
                }
                try
                {
                    sValor = jSon["camera"]["longitude"].ToString();
                }
                catch
                {
                    retorno = retorno + (retorno != "" ? ";" : "") + " Falta Cam longitude";
                }
            }
            catch (Exception e)
            {
                checaLog("Erro (checaCampos): " + e.Message);
                checaLog("Erro (Json): " + ocultaKey(sJson));
                retorno = "JSon Inválido!";
            }

            return retorno;
        }

        /// <summary>
        /// Checks the first seven characters: three letters, a digit, a digit or letter, then two
        /// digits. So ABC1234 and ABC1D23 both pass, while AB12345 fails at the third character. A
        /// shorter non-empty string fails, and characters after the seventh are ignored. An empty
        /// string passes every test and returns true.
        /// </summary>
        private static Boolean validaPlaca(string sPlaca)
        {
            string pattern = @"^[0-9]";
            string patternLetra = @"^[a-zA-Z]";

            if ((sPlaca != string.Empty) && sPlaca.Length < 7)
                return false;

            if ((sPlaca != string.Empty) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(0, 1), patternLetra))
                return false;
            else
                if ((sPlaca != string.Empty) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(1, 1), patternLetra))
                return false;
            else
                    if ((sPlaca != string.Empty) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(2, 1), patternLetra))
                return false;
            else
                        if ((sPlaca != string.Empty) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(3, 1), pattern))
                return false;
            else
                            if ((sPlaca != string.Empty) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(4, 1), pattern) && (!System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(4, 1), patternLetra)))
                return false;
            else
                                if ((sPlaca != string.Empty) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(5, 1), pattern))
                return false;
            else
                                    if ((sPlaca != string.Empty) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(6, 1), pattern))
                return false;
            else
                return true;

        }
    }
}
