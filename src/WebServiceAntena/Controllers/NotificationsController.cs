/*
 * Web API endpoints for notifications sent by a device: one only acknowledges that the device is
 * alive, the other records a card reading. identified parses the form-style body into key/value
 * pairs, then uses ClasseDml stored procedures to check that the card tag and the antenna point
 * exist. It gets a number from PPSeDatRegistro for the tag and reading time, and inserts a record
 * when that number reaches the Intervalo setting or is -1. conectaBd must succeed first; it builds
 * the connection string and opens or reuses the connection held by cmdBD, whose SError field
 * carries database errors back as 400 replies.
 */
using webtnw;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace WebServiceAntena.Controllers
{
    [RoutePrefix("api/notifications")]
    public class NotificationsController : ApiController
    {
        /// <summary>
        /// One ClasseDml per controller instance; its connection, connection string and SError are
        /// shared by conectaBd and every query in identified.
        /// </summary>
        private ClasseDml cmdBD = new ClasseDml();

        [Route("device_is_alive.fcgi")]
        [HttpPost]
        public async Task<IHttpActionResult> alive(string device_id)
        {
            var url = System.Web.HttpContext.Current.Request.RawUrl;

            return Ok();
        }

        [Route("new_user_identified.fcgi")]
        [HttpPost]
        public async Task<IHttpActionResult> identified()
        {
            try
            {
                string jsonString = await this.Request.Content.ReadAsStringAsync();
                // The body is treated as key=value pairs joined by "&" or ",", so
                // "card_value=AB12&device_id=7&time=90" yields three entries. Values are kept as
                // written, with no URL decoding.
                jsonString = jsonString.Replace("&", ",");

                string[] pares = jsonString.Split(',');
                Dictionary<string, string> dados = new Dictionary<string, string>();

                foreach (var par in pares)
                {
                    string[] chaveValor = par.Split('=');
                    // Pairs without exactly one "=" are skipped, and a repeated key keeps its last
                    // value.
                    if (chaveValor.Length == 2)
                    {
                        string chave = chaveValor[0].Trim();
                        string valor = chaveValor[1].Trim();
                        dados[chave] = valor;
                    }
                }

                // A missing card_value, device_id or time key, or a time that is not an integer,
                // throws and is answered 400 with the exception message.
                string tag = dados["card_value"];
                string antena = dados["device_id"];
                int intervalo = Convert.ToInt32(dados["time"]);
                int intDtRegistroSeg = int.Parse(ConfigurationManager.AppSettings["Intervalo"].ToString());

                // time is read as Unix seconds with a zero offset, so the timestamps formatted
                // below are UTC; time=90 gives a time of day of 00:01:30.
                DateTimeOffset registro = DateTimeOffset.FromUnixTimeSeconds(intervalo);

                // verifica se existe TAG no Banco de Dados
                if (conectaBd())
                {
                    DataSet dsRet = cmdBD.Execsel("PPSeTag", tag);
                    if (cmdBD.SError == null)
                    {
                        // Utiliza uma DataTableReader para percorrer os resultados
                        DataTableReader dataReader = dsRet.Tables[0].CreateDataReader();

                        // Verifica se há pelo menos uma linha no DataTableReader
                        if (dataReader.Read())
                        {
                            // The tag is accepted only when the first column of the first row
                            // equals it exactly; otherwise the request still gets 200 with nothing
                            // stored.
                            string xRet = dataReader.GetString(0);
                            if (tag == xRet)
                            {
                                // verifica se existe Antena no banco de dados
                                string sPontoAntena = cmdBD.Exevalue("PPSePontoAntena", antena);
                                if (cmdBD.SError == null)
                                {
                                    // Procedure arguments are passed as one text list of
                                    // single-quoted values; doubling quotes in the tag keeps a
                                    // quote inside it from ending the value.
                                    string sPRet = "'" + tag.Replace("'", "''") + "','" + registro.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") + "'";
                                    string sret = cmdBD.Exevalue("PPSeDatRegistro", sPRet);
                                    if (cmdBD.SError == null)
                                    {
                                        // int.Parse throws on a non-numeric result, which the
                                        // outer catch answers with 400.
                                        int iRet = int.Parse(sret);
                                        // A record is inserted when the number is at least
                                        // Intervalo or is -1, and the antenna lookup did not
                                        // return "-1". With Intervalo 60, a result of 45 skips the
                                        // insert while 60 inserts.
                                        if (iRet >= intDtRegistroSeg || iRet == -1)
                                        {
                                            if (sPontoAntena != "-1")
                                            {
                                                sPRet = "'" + tag.Replace("'", "''") + "','" + sPontoAntena + "','" + registro.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") + "'";
                                                cmdBD.ExecmdProc("PPInsRegistros", sPRet);
                                                if (cmdBD.SError != null)
                                                {
                                                    string sRetorno = "PPInsRegistros: " + cmdBD.SError;
                                                    return BadRequest(sRetorno);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        string sRetorno = "PPSeDatRegistro: " + cmdBD.SError;
                                        return BadRequest(sRetorno);
                                    }
                                }
                                else
                                {
                                    string sRetorno = "PPSePontoAntena: " + cmdBD.SError;
                                    return BadRequest(sRetorno);
                                }
                            }
                            return Ok();
                        }
                        else
                        {
                            string sPRet = "Nenhuma linha encontrada no DataTableReader";
                            return BadRequest(sPRet);
                        }
                    }
                    else
                    {
                        string sPRet = "PPSeTag: " + cmdBD.SError;
                        return BadRequest(sPRet);
                    }
                }
                else
                {
                    string sRet = cmdBD.SError;
                    return BadRequest(sRet.ToString());
                }
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            
        }

        /// <summary>
        /// Rebuilds the connection string on each call, then reuses cmdBD's connection if it is
        /// already open, otherwise asks abreConn to open it. An exception stores its message in
        /// SError, which identified returns as the 400 body.
        /// </summary>
        public bool conectaBd()
        {
            try
            {
                cmdBD.sqlConnectionString = "Data Source=" + ConfigurationManager.AppSettings["Servidor-Sql"].ToString()
                                            + ";Initial Catalog=" + ConfigurationManager.AppSettings["Banco-Sql"].ToString()
                                            + ";Persist Security Info=True;Password=PASSWORD_PLACEHOLDER; User ID=USER_PLACEHOLDER; Connection Timeout=360";

                if (cmdBD.connection != null && cmdBD.connection.State == System.Data.ConnectionState.Open)
                {
                    return true;
                }
                else if (cmdBD.abreConn())
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                cmdBD.SError = ex.Message;
                return false;
            }
        }
    }
}
