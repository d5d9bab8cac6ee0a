/*
 * Receives a database request, checks it, opens the shared ClasseDml connection, runs the
 * request's Consulta with its Paramentros in the mode chosen by Tipo, and answers with a JSON
 * object whose "codigo" is 1 on success or -1 on failure. The connection string must be set before
 * abreConn, and fechaConn is called on every exit of Post. Modes D and X deflate and Base64-encode
 * their payload with Compress and report the space saved. IniciaParam follows the same connect,
 * query and close order to read a URL and key for an equipamento/faixa pair.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Http;
using System.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using webApiRestPro.Models;
using webApiRestPro.Services;

using webtnw;
using System.IO;
using System.Configuration;
using System.IO.Compression;
using System.Text;
using RestSharp;
using System.Security.Policy;
using System.Web.Script.Serialization;
using Image = System.Drawing.Image;
using System.Xml.Linq;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using ConvertJsonDb;

namespace webApiRestPro.Controllers
{
    public class QueryController : ApiController
    {
        /// <summary>
        /// Writes raw DEFLATE data with no zlib or gzip header. The inner using must dispose the
        /// DeflateStream before ToArray, because disposing flushes the last compressed block.
        /// ToArray still works after that disposal has also closed the MemoryStream.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var dstream = new DeflateStream(output, CompressionMode.Compress))
                {
                    dstream.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }
        /// <summary>
        /// Reverses Compress and expects raw DEFLATE input; data in any other format throws from
        /// CopyTo.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var output = new MemoryStream())
            {
                using (var dstream = new DeflateStream(input, CompressionMode.Decompress))
                {
                    dstream.CopyTo(output);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The input must be a JSON object. Its outer braces are stripped and its members are
        /// wrapped under "rootNode" so the XML gets a single root, and ReadXml then infers tables
        /// from it. Example: {"a":[{"x":1}]} becomes {"rootNode":{"a":[{"x":1}]}}, which yields a
        /// table "a" with column x.
        /// </summary>
        public static DataSet jsonToDataSet(string jsonString)
        {
            try
            {
                XmlDocument xd = new XmlDocument();
                jsonString = "{ \"rootNode\": {" + jsonString.Trim().TrimStart('{').TrimEnd('}') + "} }";
                xd = JsonConvert.DeserializeXmlNode(jsonString);
                DataSet ds = new DataSet(); //creates a new dataset
                ds.ReadXml(new XmlNodeReader(xd));
                return ds;
            }
            catch (Exception e)
            {
                // Parse and inference failures both surface as ArgumentException, carrying only
                // the original message.
                throw new ArgumentException(e.Message);
            }
        }

        /// <summary>
        /// Web API creates a controller per request, so these helpers and the connection state in
        /// cmdBD belong to a single request.
        /// </summary>
        ValidaOcr cmd = new ValidaOcr();
        ClasseDml cmdBD = new ClasseDml();

        // POST api/<controller>
        public async Task<HttpResponseMessage> Post(ConsultaBD value)
        {
            // sRet first holds the validation result, then the raw result, and finally the JSON
            // envelope that is parsed at the end.
            string sRet = "";
            HttpStatusCode code=0;

            JObject obJ;

            try
            {
                try
                {
                    // A null body serializes to "null", and JObject.Parse rejects that, so the
                    // request ends in the catch at 227 with status 400.
                    string sJson = JsonConvert.SerializeObject(value);
                    obJ = JObject.Parse(sJson);

                    try
                    {
                        // An empty string means the request passed; any other text is the
                        // validation message, returned with status 400.
                        sRet = cmd.checaJsonBD(obJ);

                        if (sRet == "")
                        {
                            // A missing Servidor or Banco key makes ToString throw, which ends in
                            // status 500. A missing BancoUsr or BancoPwd is ignored. If only
                            // BancoPwd is missing, the configured user is used with an empty
                            // password.
                            string sServidorSql = ConfigurationManager.AppSettings["Servidor"].ToString();
                            string sBancoSql = ConfigurationManager.AppSettings["Banco"].ToString();
                            string sBancoSqlUsr = "";
                            string sBancoSqlPwd = "";
                            try
                            {
                                sBancoSqlUsr = ConfigurationManager.AppSettings["BancoUsr"].ToString();
                                sBancoSqlPwd = ConfigurationManager.AppSettings["BancoPwd"].ToString();
                            }
                            catch
                            {
                            }

                            string sCompress = "0,0%";

                            // With no configured user, the fixed credentials are used. The timeout
                            // of 360 is in seconds.
                            if (sBancoSqlUsr == "")
                                cmdBD.sqlConnectionString = @"Data Source=" + sServidorSql + @";Initial Catalog=" + sBancoSql + @";Persist Security Info=True;Password=<db-password>; User ID=<db-user>; Connection Timeout=360";
                            else
                                cmdBD.sqlConnectionString = "Data Source=" + sServidorSql + @";Initial Catalog=" + sBancoSql + @";Persist Security Info=True;Password=" + sBancoSqlPwd + "; User ID=" + sBancoSqlUsr + @"; Connection Timeout=360";

                            // On failure, SError holds the reason, and that text then goes through
                            // the "erro" check at 200.
                            if (cmdBD.abreConn())
                            {
                                string jsonString = "";

                                // Tipo is matched case-insensitively, and a null Tipo throws. Any
                                // letter other than D, J, X, E or V leaves sRet empty and returns
                                // codigo 1 with result "".
                                string sTipo = value.Tipo.ToUpper();

                                if ((sTipo == "D") || (sTipo == "J") || (sTipo=="X"))
                                {
                                    // A DataSet with no tables is treated as a failure, and SError
                                    // is reported instead.
                                    using (DataSet dts = cmdBD.Execsel(value.Consulta, value.Paramentros,false))
                                    {
                                        if ((sTipo == "D") || (sTipo == "J"))
                                        {
                                            if (dts.Tables.Count > 0)
                                            {
                                                jsonString = clsConvertJsonDb.dataSetToJsonTable(dts).ToString();

                                                if (sTipo == "D") {
                                                    byte[] bjsonString = System.Text.Encoding.UTF8.GetBytes(jsonString);
                                                    byte[] bCompactado = Compress(bjsonString);
                                                    // The ratio is original size over compressed size.
                                                    // For example, 1000 bytes compressed to 250 give 4,
                                                    // and 100 - 25 reports "75%". Tiny inputs can grow:
                                                    // 10 bytes to 12 bytes reports "-20%". The number is
                                                    // formatted with the current culture.
                                                    double dCompress = (double)bjsonString.Length / (double)bCompactado.Length;
                                                    sCompress = Math.Round((100 - (100 / dCompress)), 2).ToString() + "%";
                                                    // Base64 lets the binary payload travel as a JSON
                                                    // string.
                                                    jsonString = Convert.ToBase64String(bCompactado);
                                                }
                                                else
                                                { 
                                                }
                                                code = HttpStatusCode.OK;
                                                // D places the Base64 text inside quotes. J embeds
                                                // the JSON text as it is, so that text must be valid
                                                // JSON for the parse at 181.
                                                if (sTipo == "D")
                                                    sRet = "{\"codigo\":1,\"result\":\"" + jsonString + "\", \"Compac\":\""+sCompress+"\"}";
                                                else
                                                    sRet = "{\"codigo\":1,\"result\":" + jsonString + "}";
                                            }
                                            else
                                            {
                                                // JsonConvert.ToString quotes and escapes the error
                                                // text, so any characters in it are safe in the
                                                // envelope.
                                                sRet = "{\"codigo\":-1,\"result\":" + JsonConvert.ToString(cmdBD.SError.Replace("Procedure", "Query")) + "}";
                                                code = HttpStatusCode.BadRequest;
                                            }
                                        }
                                        else
                                        {
                                            if (dts.Tables.Count > 0)
                                            {
                                                using (var mem = new MemoryStream())
                                                {
                                                    // WriteSchema keeps column types, so a client
                                                    // reading the XML back gets the same table
                                                    // structure.
                                                    dts.WriteXml(mem, XmlWriteMode.WriteSchema);
                                                    byte[] bDS = mem.ToArray();
                                                    byte[] bCompactado = Compress(bDS);
                                                    jsonString = Convert.ToBase64String(bCompactado);
                                                    double dCompress = (double)bDS.Length / (double)bCompactado.Length;
                                                    sCompress = Math.Round((100 - (100 / dCompress)), 2).ToString() + "%";
                                                }
                                                code = HttpStatusCode.OK;
                                                sRet = "{\"codigo\":1,\"result\":\"" + jsonString + "\", \"Compac\":\"" + sCompress + "\"}";
                                            }
                                            else
                                            {
                                                sRet = "{\"codigo\":-1,\"result\":" + JsonConvert.ToString(cmdBD.SError.Replace("Procedure", "Query")) + "}";
                                                code = HttpStatusCode.BadRequest;
                                            }
                                        }
                                        // D, J and X return here, closing the connection
                                        // themselves and skipping the "erro" check at 200.
                                        obJ = JObject.Parse(sRet);
                                        cmdBD.fechaConn();
                                        return this.Request.CreateResponse(code, obJ);
                                    }
                                }

                                // E and V yield plain text, which is classified by the check
                                // below.
                                if (sTipo == "E")
                                    sRet = cmdBD.ExecmdProc(value.Consulta, value.Paramentros).Replace("Procedure", "Query"); 
                                if (sTipo == "V")
                                    sRet = cmdBD.Exevalue(value.Consulta, value.Paramentros).Replace("Procedure", "Query");
                            }
                            else
                            {
                                sRet = cmdBD.SError;
                                ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);
                            }

                            code = HttpStatusCode.OK;

                            // Success or failure of E, V and connection errors is decided only by
                            // whether the text contains "erro" in any letter case. Any result
                            // containing it becomes status 400, and the request is logged.
                            if (sRet.ToLower().Contains("erro"))
                            {
                                sRet = "{\"codigo\":-1,\"result\":" + JsonConvert.ToString(sRet) + "}";
                                code = HttpStatusCode.BadRequest;
                                ValidaDados.checaLog("Erro (Post): " + sRet);
                                sJson = JsonConvert.SerializeObject(value);
                                ValidaDados.checaLog("Erro (value): " + sJson);
                            }
                            else
                                sRet = "{\"codigo\":1,\"result\":" + JsonConvert.ToString(sRet) + "}";
                        }
                        else
                        {
                            // Validation failures use the key "mensagem" instead of "result".
                            sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                            code = HttpStatusCode.BadRequest;
                            ValidaDados.checaLog("Erro (Post): " + sRet);
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures while processing the request give status 500.
                        sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + e.Message) + "}";
                        code = HttpStatusCode.InternalServerError;
                        ValidaDados.checaLog("Erro (Post): " + sRet);
                    }
                }
                catch (Exception ex)
                {
                    // Serialization and parse failures of the body give status 400.
                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + ex.Message) + "}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception e)
            {
                // This is reached only if one of the inner catch handlers itself throws.
                cmdBD.fechaConn();
                ValidaDados.checaLog("Erro (Post): " + sRet);
                ValidaDados.checaLog("Erro (Post): " + e.Message);
                ValidaDados.checaLog("Erro (Post): " + e.StackTrace);
                string sJson = JsonConvert.SerializeObject(value);
                ValidaDados.checaLog("Erro (value): " + sJson);
            }

            // This also runs when the connection was never opened, as on the validation-failure
            // path.
            cmdBD.fechaConn();

            // Parsing sRet back into a JObject makes Web API send it as a JSON object rather than
            // a string.
            obJ = JObject.Parse(sRet);
            return this.Request.CreateResponse(code, obJ);
        }

        /// <summary>
        /// Each value is wrapped in single quotes, with embedded quotes doubled, and a null becomes
        /// empty. For example, equipamento "A'1" with faixa null gives 'A''1',''. The ref values
        /// are overwritten only when a row is found, so callers should pass "". The method returns
        /// true only when both the URL and the key are non-empty.
        /// </summary>
        private Boolean IniciaParam(Fluxo value,ref string sURL,ref string sKey)
        {
            string  sPar = "'" + (value.equipamento + "").Replace("'", "''") + "','" + (value.faixa + "").Replace("'", "''") + "'";

            string sServidorSql = ConfigurationManager.AppSettings["Servidor"].ToString();
            string sBancoSql = ConfigurationManager.AppSettings["Banco"].ToString();

            string sBancoSqlUsr = "";
            string sBancoSqlPwd = "";
            try
            {
                sBancoSqlUsr = ConfigurationManager.AppSettings["BancoUsr"].ToString();
                sBancoSqlPwd = ConfigurationManager.AppSettings["BancoPwd"].ToString();
            }
            catch
            {
            }

            if (sBancoSqlUsr == "")
                cmdBD.sqlConnectionString = @"Data Source=" + sServidorSql + @";Initial Catalog=" + sBancoSql + @";Persist Security Info=True;Password=<db-password>; User ID=<db-user>; Connection Timeout=360";
            else
                cmdBD.sqlConnectionString = "Data Source=" + sServidorSql + @";Initial Catalog=" + sBancoSql + @";Persist Security Info=True;Password=" + sBancoSqlPwd + "; User ID=" + sBancoSqlUsr + @"; Connection Timeout=360";

            if (cmdBD.abreConn())
            {
                // The brace-less using covers the whole if statement, so the DataSet is disposed
                // after the first row is read.
                using (DataSet dts = cmdBD.Execsel("PPSelLaneKey", sPar, false))
                if (dts.Tables.Count > 0 && dts.Tables[0].Rows.Count > 0)
                {
                    sURL = dts.Tables[0].Rows[0]["UrlServer"].ToString();
                    sKey = dts.Tables[0].Rows[0]["LaneKey"].ToString();
                }
            }
            else
                ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);

            cmdBD.fechaConn();

            if (sURL == "")
                ValidaDados.checaLog("Erro (endPoint): Url Indisponível = " + sPar);

            if (sKey == "")
                ValidaDados.checaLog("Erro (LaneKey): KeyIndisponível = " + sPar);

            return ((sURL!="")&&(sKey!=""));
        }
    }
}
