/*
 * Calls the library assemblies in-process, as a caller would. It covers the text formatter
 * WebApiConfig registers, plate registration and checks in ValidaDados and ValidaOcr with Servidor
 * set and empty, and loading plates with AtualizaBancoDados. It also covers the DradaRo queries
 * and posts and the clsConvertJsonDb conversions. The constructor empties the MySQL tables, sets
 * Servidor to the local database and Modo to local, and deletes the SQLite file named by pathSql.
 * Every test therefore starts from the same state, even after one that changed settings through
 * Ajuste.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using ClassPlacasSQLLight;
using ConvertJsonDb;
using Newtonsoft.Json.Linq;
using webApiRestPro.Models;
using webApiRestPro.Services;
using Xunit;
using static webApiRestPro.Tests.Apoio;

namespace webApiRestPro.Tests
{
    /// <summary>
    /// The library parts, called as a caller would, with the settings of App.config.
    /// </summary>
    public class BibliotecaTests
    {
        private const string Chave = "YOUR_API_KEY";
        private readonly string sqlite = ConfigurationManager.AppSettings["pathSql"];

        public BibliotecaTests()
        {
            LimpaBanco();
            Ajuste("Servidor", "127.0.0.1");
            Ajuste("Modo", "local");
            // File.Delete does not throw when the file is absent, so the first test runs too.
            File.Delete(sqlite);
        }

        private static int Codigo(string json)
        {
            // A reply that is not JSON, or has no codigo, throws here and fails the test.
            return (int)JObject.Parse(json)["codigo"];
        }

        [Fact]
        public void TextMediaTypeFormatter_Le_Texto_Como_String_Depois_Do_Register()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // FindReader picks the first formatter able to read string as text/plain; it must be
            // TextMediaTypeFormatter.
            var leitor = config.Formatters.FindReader(typeof(string), new MediaTypeHeaderValue("text/plain"));
            Assert.IsType<WebApiMvc4.TextMediaTypeFormatter>(leitor);

            // The accented characters would not survive the round trip if the bytes were decoded
            // with another encoding.
            var corpo = new StringContent("placa ABC1234 às 10:00", Encoding.UTF8, "text/plain");
            Assert.Equal("placa ABC1234 às 10:00", leitor.ReadFromStreamAsync(typeof(string), corpo.ReadAsStreamAsync().Result, corpo, null).Result);
            // The formatter only reads, so string responses are written by another formatter.
            Assert.False(leitor.CanWriteType(typeof(string)));
        }

        [Theory]
        [InlineData("127.0.0.1")]
        [InlineData("")]
        public void ValidaDados_Cadastra_Valida_E_Exclui_Placa(string servidor)
        {
            // Runs with Servidor set and with it empty, so the same sequence must hold on both
            // storage paths.
            Ajuste("Servidor", servidor);
            var cmd = new ValidaDados();
            HttpStatusCode code = 0;
            string json = "{\"placa\":\"KJH4321\",\"key\":\"" + Chave + "\"}";

            // Register, validate, delete, validate: codigo goes 1, 1, 1 and then 0 once the plate
            // is gone.
            Assert.Equal(1, Codigo(cmd.cadastraRegistroPlaca(json, ref code)));
            Assert.Equal(1, Codigo(cmd.validaRegistroPlaca(json, ref code)));
            Assert.Equal(1, Codigo(cmd.deleteRegistroPlaca(json, ref code)));
            Assert.Equal(0, Codigo(cmd.validaRegistroPlaca(json, ref code)));

            // Without key the reply has codigo -1 and "Falta key"; a malformed plate such as 12AB
            // is reported as invalid.
            string semChave = cmd.validaRegistroPlaca("{\"placa\":\"KJH4321\"}", ref code);
            Assert.Equal(-1, Codigo(semChave));
            Assert.Contains("Falta key", semChave);
            Assert.Contains("Placa Inválida", cmd.validaRegistroPlaca("{\"placa\":\"12AB\",\"key\":\"" + Chave + "\"}", ref code));

            var ocr = new ValidaOcr();
            Assert.Equal("1", ocr.Valcmd("CadastraVeic", "'OCR4321'"));
            // A second CadastraVeic of the same plate returns "0".
            Assert.Equal("0", ocr.Valcmd("CadastraVeic", "'OCR4321'"));
            Assert.Equal("1", ocr.Valcmd("ValidaVeic", "'OCR4321'"));
            ocr.Valcmd("DeletaVeic", "'OCR4321'");
            Assert.Equal("0", ocr.Valcmd("ValidaVeic", "'OCR4321'"));
        }

        [Fact]
        public void AtualizaBancoDados_Carrega_As_Placas_Do_Equipamento_No_SQLite()
        {
            // Loads the equipment's plates from the server into the SQLite file because Modo is
            // local. With Servidor empty, a plate then validates on a day inside its window and
            // fails on a day after its end.
            Assert.Equal("1", ClsPlacasSQLLight.AtualizaBancoDados(Servidores + "/placas/equipamento"));

            Ajuste("Servidor", "");
            var cmd = new ValidaDados();
            HttpStatusCode code = 0;
            Assert.Equal(1, Codigo(cmd.validaRegistroPlacaV2(new PlacaModel(Chave, "OUT1019", new DateTime(2026, 10, 17)), ref code)));
            Assert.Equal(0, Codigo(cmd.validaRegistroPlacaV2(new PlacaModel(Chave, "OUT1019", new DateTime(2026, 10, 20)), ref code)));
            Assert.Equal("1", new ValidaOcr().ValcmdV2("ValidaVeic", "NEW0812", "2026-10-31"));
            Assert.Equal("0", ClsPlacasSQLLight.ChecaPlacaVwV2("XYZ9876", "2026-10-17"));
            ClsPlacasSQLLight.Update(new Placas { Placa = "OUT1019", DatCadastro = DateTime.Now });
        }

        [Fact]
        public void ValidaOcr_Laco_Sem_Servidor_Nao_Registra()
        {
            // With Servidor empty the loop record gets codigo -1 and status 400.
            Ajuste("Servidor", "");
            HttpStatusCode code = 0;
            var laco = new OcrLaco { idLaco = "L01", Data = "2026-12-13", Hora = "10:11:12", Faixa = "1", Placa = "ABC1234", Sequencia = "3", Tipo = "I" };
            Assert.Equal(-1, Codigo(new ValidaOcr().processaLaco(laco, ref code, Jpeg())));
            Assert.Equal(HttpStatusCode.BadRequest, code);
        }

        [Fact]
        public void AtualizaBancoDados_Em_Modo_Sql_Troca_As_Placas_Do_Banco()
        {
            Ajuste("Modo", "sql");
            // The row inserted first is gone after the load, so in sql mode the load replaces
            // Veiculos instead of adding to it.
            Sql("INSERT INTO Veiculos VALUES ('VEL0001', '2020-01-01')");
            Assert.Equal("1", ClsPlacasSQLLight.AtualizaBancoDados(Servidores + "/placas/equipamento"));
            Assert.Equal("ABC1234,NEW0812,OUT1019", Valor("SELECT GROUP_CONCAT(Placa ORDER BY Placa) FROM Veiculos"));
            HttpStatusCode code = 0;
            Assert.Equal(1, Codigo(new ValidaDados().validaRegistroPlacaV2(new PlacaModel(Chave, "NEW0812", DateTime.Today), ref code)));

            // A load from a port with no listener returns text starting with -1 and leaves the
            // three loaded rows in place.
            Assert.StartsWith("-1", ClsPlacasSQLLight.AtualizaBancoDados("http://127.0.0.1:18096/placas"));
            Assert.Equal("3", Valor("SELECT COUNT(*) FROM Veiculos"));
        }

        [Fact]
        public void DradaRo_Consulta_Placas_E_Posta()
        {
            var rest = new DradaRo.DradaRo();
            Assert.True(rest.validaPlaca("ABC1234", Servidores));
            Assert.False(rest.validaPlaca("OUT1019", Servidores));

            var checa = new DradaRo.DradaRo(Servidores + "/placas/checa");
            // checaPlaca returns the server's autorizacao text for a plate valid for RD01 on that
            // day, and its erro text for RD02.
            Assert.Equal("Autorizada OUT1019 2026-10-15/2026-10-19", checa.checaPlaca("OUT1019", "2026-10-16", "RD01"));
            Assert.Equal("Placa nao autorizada", checa.checaPlaca("OUT1019", "2026-10-16", "RD02"));

            Sql("INSERT INTO Faixas (Equipamento, Faixa, UrlServer, LaneKey) VALUES ('RD01','1','http://a/1','K1')");
            string consulta = "{\"Consulta\":\"SelLaneKey\",\"Paramentros\":\"'RD01','1'\",\"Tipo\":\"V\"}";
            // The service answers the SelLaneKey query with the lane's UrlServer followed by CRLF.
            Assert.StartsWith("http://a/1\r\n", rest.PostRest4(Url + "/api/Query", consulta));

            Sql("INSERT INTO Equipamentos VALUES ('RD01')");
            string volume = "{\"equipamento\":\"RD01\",\"faixa\":\"1\",\"data\":\"2026-12-13\",\"periodoIni\":\"10:00\",\"periodoFim\":\"10:15\",\"intervaloVel\":\"0-40\",\"Quantidade\":3,\"domEnvio\":\"1\"}";
            // PostTorvotia is posted for an equipment present in Equipamentos; the reply starts
            // with "Retorno: 1 : OK".
            Assert.StartsWith("Retorno: 1 : OK", rest.PostTorvotia(Url + "/api/FluxoVolVel", volume));

            string erro = null;
            // The server signs in any non-empty user and password, and the JSON reply carries the
            // token.
            string token = new webApiRestTorvotia.Requisicao().BasicPost(Servidores + "/auth", new { username = "u", password = "p" }, ref erro);
            Assert.NotNull(JObject.Parse(token)["token"]);
        }

        [Fact]
        public void ConvertJsonDb_Converte_Tabelas_E_Json()
        {
            var t = new DataTable();
            t.Columns.Add("Placa");
            t.Columns.Add("Vel", typeof(int));
            t.Rows.Add("ABC1234", 80);
            // dataTableToJSON writes every value as text, so 80 becomes "80".
            Assert.Equal("[{\"Placa\":\"ABC1234\",\"Vel\":\"80\"}]", clsConvertJsonDb.dataTableToJSON(t));

            var ds = new DataSet();
            ds.Tables.Add(t);
            ds.Tables.Add(new DataTable());
            ds.Tables[1].Columns.Add("Faixa");
            // dataSetToJsonTable keeps numbers, writes one array per table, and gives a table with
            // no rows one object with empty values.
            Assert.Equal("[[{\"Placa\":\"ABC1234\",\"Vel\":80}],[{\"Faixa\":\"\"}]]", clsConvertJsonDb.dataSetToJsonTable(ds));

            // Rows come from the dados array; the nested cam object is left out of the columns.
            var dt = clsConvertJsonDb.jsonToDataTable("{\"total\":2,\"dados\":[{\"placa\":\"ABC1234\",\"vel\":80,\"cam\":{\"n\":1}},{\"placa\":\"XYZ9876\",\"vel\":60}]}");
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("XYZ9876", dt.Rows[1]["placa"]);
            Assert.False(dt.Columns.Contains("cam"));

            string lista = "[{\"placa\":\"ABC1234\",\"faixa\":\"1\"},{\"placa\":\"XYZ9876\",\"faixa\":\"2\"}]";
            Assert.Equal("2", clsConvertJsonDb.JsonStringToDataTable(lista).Rows[1]["faixa"]);
            Assert.Equal("XYZ9876", clsConvertJsonDb.jsonTableToDataSet(lista).Tables[0].Rows[1]["placa"]);

            // A single object becomes one row of a table named rootNode; text that is not JSON
            // throws ArgumentException.
            Assert.Equal("ABC1234", clsConvertJsonDb.jsonToDataSet("{\"placa\":\"ABC1234\",\"faixa\":\"1\"}").Tables["rootNode"].Rows[0]["placa"]);
            Assert.Throws<ArgumentException>(() => clsConvertJsonDb.jsonToDataSet("isto nao e json"));
        }
    }
}
