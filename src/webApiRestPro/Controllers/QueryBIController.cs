/*
 * Runs a named query or procedure with parameters on a BI database and returns the result in a
 * JSON envelope. The Tipo code picks the form: D is Deflate-compressed Base64 JSON, J is plain
 * JSON, X is compressed Base64 XML with schema, L is XML text, and E and V are the text returned
 * by a procedure call or value query. GET builds the request from the query string and POST binds
 * it from the body, and both hand it to procPost. procPost validates with cmd.checaJsonBD, builds
 * the connection string from the BI settings, runs the call on the shared cmdBD and closes it.
 * Compress, Decompress and jsonToDataSet are static helpers for the payload formats.
 */
using ModuloRadar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Configuration;
using System.Web.Http;
using webApiRestPro.Models;
using webApiRestPro.Services;
using webtnw;

namespace webApiRestPro.Controllers
{

    public class QueryBIController : ApiController
    {
        /// <summary>
        /// checaJsonBD on this validator returns empty text when the request passes, and any other
        /// text is returned to the client as the error.
        /// </summary>
        ValidaOcr cmd = new ValidaOcr(); // ferramentas de OCR

        /// <summary>
        /// Shared by procPost, Post and IniciaParam, which each set its connection string before
        /// opening it, so their calls must not overlap.
        /// </summary>
        ClasseDml cmdBD = new ClasseDml();

       

        /// <summary>
        /// Produces raw Deflate data with no gzip or zlib header, so clients need a raw-deflate
        /// decoder. The array is read after the using block because disposing the DeflateStream
        /// flushes the last compressed bytes, and MemoryStream.ToArray still works once the stream
        /// is closed.
        /// </summary>
        public static byte[] Compress(byte[] data) // Compressao dos dados
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream dstream = new DeflateStream(output, CompressionMode.Compress))
            {
                dstream.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reverses Compress. Data that is not valid raw Deflate makes CopyTo throw.
        /// </summary>
        public static byte[] Decompress(byte[] data) // Descompressao dos dados
        {
            MemoryStream input = new MemoryStream(data);
            MemoryStream output = new MemoryStream();
            using (DeflateStream dstream = new DeflateStream(input, CompressionMode.Decompress))
            {
                dstream.CopyTo(output);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Converte JSon para Dataset
        /// </summary>
        /// <param name="jsonString">Json String</param>
        /// <returns>DataSet convertido</returns>
        public static DataSet jsonToDataSet(string jsonString)
        {
            try
            {
                XmlDocument xd = new XmlDocument();
                // Removes the outer braces and puts the top-level properties under one rootNode,
                // because an XML document needs a single root. For example,
                // {"t":[{"a":1},{"a":2}]} becomes {"rootNode":{"t":[{"a":1},{"a":2}]}}, which
                // ReadXml loads as table t with column a and two rows.
                jsonString = "{ \"rootNode\": {" + jsonString.Trim().TrimStart('{').TrimEnd('}') + "} }";
                xd = JsonConvert.DeserializeXmlNode(jsonString);
                DataSet ds = new DataSet();
                ds.ReadXml(new XmlNodeReader(xd));
                return ds;
            }
            catch (Exception ex)
            {
                // Any conversion error is rethrown as ArgumentException carrying only the original
                // message.
                throw new ArgumentException(ex.Message);
            }
        }

        // GET api/QueryBI
        [HttpGet]
        public async Task<HttpResponseMessage> Get()
        {
            string sRet = "";
            HttpStatusCode code=0;

            // localhost:5000/api/QueryBI?Consulta=[teste]&Paramentros=['ET','A']&Tipo=D   (Dataset)
            // localhost:5000/api/QueryBI?Consulta=[teste]&Paramentros=['ET','A']&Tipo=J   (Json)
            // localhost:5000/api/QueryBI?Consulta=[teste]&Paramentros=['ET','A']&Tipo=X   (Xml)
            // localhost:5000/api/QueryBI?Consulta=[teste]&Paramentros=['ET','A']&Tipo=E   (Escalar)

            HttpRequest httpRequest = HttpContext.Current.Request;

            // Query-string values are copied as they are. A missing Tipo leaves null, so ToUpper
            // in procPost throws and the request gets a 500 from procPost's catch.
            ConsultaBD value = new ConsultaBD();
            value.Consulta = httpRequest.QueryString["Consulta"];
            value.Paramentros = httpRequest.QueryString["Paramentros"];
            value.Tipo = httpRequest.QueryString["Tipo"];
            return procPost(value);
        }

        // POST api/QueryBI
        public async Task<HttpResponseMessage> Post(ConsultaBD value)
        {
            // procPost returns a complete response and handles its own errors after its first
            // lines. The catches here cover what comes before that, such as a null body: it
            // serializes to "null", which JObject.Parse rejects, and the reply is BadRequest.
            string sRet = "";
            HttpStatusCode code=0;
            try
            {
                try
                {
                    return procPost(value);
                }
                catch (Exception e )
                {
                    sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + e.Message) + "}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception ex)
            {
                // The connection is closed on this path too, since procPost may have left it open.
                cmdBD.fechaConn();
                ValidaDados.checaLog("Erro (Post): " + sRet);
                ValidaDados.checaLog("Erro (Post): " + ex.Message);
                ValidaDados.checaLog("Erro (Post): " + ex.StackTrace);
                string sJson = JsonConvert.SerializeObject(value);
                ValidaDados.checaLog("Erro (value): " + sJson);
            }

            cmdBD.fechaConn();

            JObject obj = JObject.Parse(sRet);
            return Request.CreateResponse(code, obj);
        }

        /// <summary>
        /// Converts the request to a JObject for validation, checks that Tipo is one of D, J, X, L,
        /// E or V, then runs the call. The DataSet types return from inside the using block, and
        /// the text types fall through to the shared "erro" check at the end.
        /// </summary>
        private HttpResponseMessage procPost(ConsultaBD value)
        {
            string sRet = "";
            JObject obj = null;
            HttpStatusCode code=0; // Variavel de retorno

            string json = JsonConvert.SerializeObject(value);
            obj = JObject.Parse(json);

            try
            {
                string sTipo = value.Tipo.ToUpper();

                sRet = cmd.checaJsonBD(obj);
                // Valid JSON with any other Tipo gets the PARÂMETRO INVÁLIDO message, which shows
                // the upper-cased type.
                if (sRet == "" && (sTipo == "D" || sTipo == "J" || sTipo == "X" || sTipo=="L" || sTipo == "E" || sTipo == "V"))
                {
                    string sServer = ConfigurationManager.AppSettings["ServidorBI"].ToString();
                    string sDB = ConfigurationManager.AppSettings["BancoBI"].ToString();
                    string sUsr = "";
                    string sPass = "";
                    try
                    {
                        // A missing BancoUsrBI key makes ToString throw on null, which is ignored,
                        // so sUsr stays empty and the fixed-credential connection string is used.
                        sUsr = ConfigurationManager.AppSettings["BancoUsrBI"].ToString();
                        sPass = ConfigurationManager.AppSettings["BancoPwdBI"].ToString();
                    }
                    catch { }
                    // Stays at "0,0%" for types that are not compressed.
                    string sPerc = "0,0%";


                    if (sUsr == "") cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                        ";Persist Security Info=True;Password=<db_password>; User ID=<db_user>; Connection Timeout=360";
                    else cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                        ";Persist Security Info=True;Password=" + sPass + "; User ID=" + sUsr + "; Connection Timeout=360";

                    if (cmdBD.abreConn()) // Executa e salva o resultado na variavel sRet
                    {
                        string jsonText="";
                        // D, J, X and L read a DataSet through Execsel. E and V run through
                        // ExecmdProc and Exevalue, which return text.
                        if (sTipo=="D" || sTipo=="J" || sTipo == "X" || sTipo == "L") // JSon
                        {
                            using (DataSet myResultSet = cmdBD.Execsel(value.Consulta, value.Paramentros,false)) // Dataset
                            {
                                if (sTipo == "D" || sTipo=="J")
                                {
                                    // A result with no tables is treated as failure, and the
                                    // helper's SError text becomes the reply with "Procedure"
                                    // reworded to "Query".
                                    if (myResultSet.Tables.Count > 0)
                                    {
                                        jsonText = ConvertJsonDb.clsConvertJsonDb.dataSetToJsonTable(myResultSet).ToString();
                                        if (sTipo == "D")
                                        {
                                            byte[] bData = System.Text.Encoding.UTF8.GetBytes(jsonText);
                                            byte[] compressed = Compress(bData);
                                            // The saving is 100 minus 100 divided by the size
                                            // ratio. With 1000 bytes compressed to 250, the ratio
                                            // is 4 and the result is 75%. With 100 bytes growing
                                            // to 125, the ratio is 0.8 and the result is -25%. The
                                            // decimal separator follows the server culture.
                                            double dShort = (double)bData.Length / (double)compressed.Length;
                                            sPerc = Math.Round(100 - (100 / dShort), 2) + "%";
                                            jsonText = Convert.ToBase64String(compressed);
                                        }

                                        code = HttpStatusCode.OK;
                                        // For D the Base64 text is quoted as a JSON string. For J
                                        // the converter output is embedded as-is, so it must be
                                        // valid JSON or the parse below throws and procPost's
                                        // catch answers with a 500.
                                        if (sTipo == "D") sRet = "{\"codigo\":1,\"result\":\"" + jsonText + "\", \"Compac\":\"" + sPerc + "\"}";
                                        else sRet = "{\"codigo\":1,\"result\":" + jsonText + "}";
                                    }
                                    else
                                    {
                                        sRet = "{\"codigo\":-1,\"result\":" + JsonConvert.ToString(cmdBD.SError.Replace("Procedure", "Query")) + "}";
                                        code = HttpStatusCode.BadRequest;
                                    }
                                }
                                else // Xml
                                {
                                    if (sTipo=="X" || sTipo=="L")
                                    {
                                        if (myResultSet.Tables.Count > 0)
                                        {
                                            using (MemoryStream outStream = new MemoryStream())
                                            {
                                                if (sTipo == "X")
                                                {
                                                    // WriteSchema adds the XSD, so the client can
                                                    // rebuild the typed DataSet with ReadXml after
                                                    // decompressing.
                                                    myResultSet.WriteXml(outStream, XmlWriteMode.WriteSchema);
                                                    byte[] bData = outStream.ToArray();
                                                    byte[] compressed = Compress(bData);
                                                    jsonText = Convert.ToBase64String(compressed);
                                                    double dShort = (double)bData.Length / (double)compressed.Length;
                                                    sPerc = Math.Round(100 - (100 / dShort), 2) + "%";
                                                    sRet = "{\"codigo\":1,\"result\":\"" + jsonText + "\", \"Compac\":\"" + sPerc + "\"}";
                                                }
                                                else
                                                {
                                                    myResultSet.WriteXml(outStream, XmlWriteMode.WriteSchema);
                                                    jsonText = System.Text.Encoding.UTF8.GetString(outStream.ToArray());
                                                    // Line breaks are removed, and JsonConvert.ToString
                                                    // then escapes the XML as one JSON string.
                                                    jsonText = jsonText.Replace("\r\n", "");// Retira caracteres de controle do XML
                                                    sRet = "{\"codigo\":1,\"result\":" + JsonConvert.ToString(jsonText) + "}";
                                                }
                                            }
                                            code = HttpStatusCode.OK;
                                        }
                                        else
                                        {
                                            sRet = "{\"codigo\":-1,\"result\":" + JsonConvert.ToString(cmdBD.SError.Replace("Procedure", "Query")) + "}";
                                            code = HttpStatusCode.BadRequest;
                                        }
                                    }
                                }
                                // The DataSet types return here after closing the connection, so
                                // the "erro" check further down applies only to E, V and a failed
                                // open.
                                obj = JObject.Parse(sRet);

                                // Fechamento da base de dados
                                cmdBD.fechaConn();

                                // Preparação do retorno
                                 return Request.CreateResponse(code, obj);
                            }
                        }
                        else
                        {
                            // Both text results have "Procedure" changed to "Query" so the wording
                            // the client sees matches the endpoint.
                            if (sTipo == "E") sRet = cmdBD.ExecmdProc(value.Consulta, value.Paramentros).Replace("Procedure", "Query");// ExecmdProc(sCaption,ProcedureConsulta)
                            if (sTipo == "V") sRet = cmdBD.Exevalue(value.Consulta, value.Paramentros).Replace("Procedure", "Query");
                        }

                        // Fechamento da base de dados
                        cmdBD.fechaConn();
                    }
                    else
                    {
                        // When the open fails, the helper's error text becomes the result and goes
                        // through the same "erro" check as E and V.
                        sRet = cmdBD.SError;
                        ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);
                    }

                    code = HttpStatusCode.OK;

                    // Any result containing "erro" in any letter case is treated as failure,
                    // returned with 400 and logged along with the request.
                    if (sRet.ToLower().Contains("erro"))
                    {
                        sRet = "{\"codigo\":-1,\"result\":" + JsonConvert.ToString(sRet) + "}";
                        code = HttpStatusCode.BadRequest;
                        ValidaDados.checaLog("Erro (Post): " + sRet);
                        json = JsonConvert.SerializeObject(value);
                        ValidaDados.checaLog("Erro (value): " + json);
                    }
                    else sRet = "{\"codigo\":1,\"result\":" + JsonConvert.ToString(sRet) + "}";
                }
                else
                {
                    // Tells apart a validator message from a request that passed validation but
                    // had an unsupported Tipo.
                    if (sRet != "") sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + sRet) + "}";
                    else sRet = "{\"codigo\":-1,\"mensagem\":\"Erro: PARÂMETRO INVÁLIDO: " + sTipo + "\"}";
                    code = HttpStatusCode.BadRequest;
                    ValidaDados.checaLog("Erro (Post): " + sRet);
                }
            }
            catch (Exception e)
            {
                // Any exception in the query path is answered as 500, and the connection is closed
                // so the shared helper is not left open.
                sRet = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + e.Message) + "}";
                code = HttpStatusCode.InternalServerError;
                ValidaDados.checaLog("Erro (Post): " + sRet);
                cmdBD.fechaConn();
            }
            obj = JObject.Parse(sRet);
            return Request.CreateResponse(code, obj);
        }

        /// <summary>
        /// Reads UrlServer and LaneKey from the first row of PPSelLaneKey. Unlike the FluxoVolVel
        /// version, it has no catch, so an empty result or a missing connection setting throws to
        /// the caller instead of returning false.
        /// </summary>
        bool IniciaParam(Fluxo value, ref string sURL, ref string sKey)
        {
            string sParam = "'" + value.equipamento + "','" + value.faixa + "'";// Parametro PP
            string sServer = ConfigurationManager.AppSettings["Servidor"].ToString();
            string sDB = ConfigurationManager.AppSettings["Banco"].ToString();
            string sUsr = "";
            string sPass = "";
            try
            {
                sUsr = ConfigurationManager.AppSettings["BancoUsr"].ToString();
                sPass = ConfigurationManager.AppSettings["BancoPwd"].ToString();
            }
            catch { }

            // An empty BancoUsr, or a missing key caught above, selects the fixed credentials, the
            // same rule procPost uses with the BI settings.
            if (sUsr == "") cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                ";Persist Security Info=True;Password=<db_password>; User ID=<db_user>; Connection Timeout=360";
            else cmdBD.sqlConnectionString = "Data Source=" + sServer + ";Initial Catalog=" + sDB +
                ";Persist Security Info=True;Password=" + sPass + "; User ID=" + sUsr + "; Connection Timeout=360";

            if (cmdBD.abreConn()) // Executa e salva o resultado na variavel sRet
            {
                using (DataSet myResultSet = cmdBD.Execsel("PPSelLaneKey", sParam, false))
                {
                    sURL = myResultSet.Tables[0].Rows[0]["UrlServer"].ToString();
                    sKey = myResultSet.Tables[0].Rows[0]["LaneKey"].ToString();
                }
            }
            else ValidaDados.checaLog("Erro (abreConn): " + cmdBD.SError);

            // Fechamento da base de dados
            cmdBD.fechaConn();

            if (sURL == "") ValidaDados.checaLog("Erro (endPoint): Url Indisponível = " + sParam);
            if (sKey == "") ValidaDados.checaLog("Erro (LaneKey): KeyIndisponível = " + sParam);
            return (sURL != "" && sKey != "");
        }

    }
}
