/*
 * Drives POST api/fluxo end to end on the running service. Each test seeds Faixas rows for
 * equipment RD01 and posts a record with a base64 JPEG. It then checks what a Receptor got, the
 * StatusEnvio and ImagemEnvio columns, the logs and images under Pasta, and the .flu files the
 * retry loop of Application_Start resends. The constructor empties the tables and deletes old .flu
 * files, so the loop cannot send an earlier test's records to a new Receptor.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static webApiRestPro.Tests.Apoio;

namespace webApiRestPro.Tests
{
    /// <summary>
    /// POST api/fluxo: the record reaches the lane's middleware (here a Receptor) through
    /// clsValbeTor and clsEnvioMw, online, or offline through the .flu files and the retry loop.
    /// </summary>
    public class FluxoTests
    {
        /// <summary>
        /// No listener runs on this port, so sends to it fail to connect.
        /// </summary>
        private const string Inalcancavel = "http://127.0.0.1:18096/passage";
        private readonly byte[] jpeg = Jpeg();

        public FluxoTests()
        {
            LimpaBanco();
            foreach (var antigo in Directory.GetFiles(Pasta + "/OffLineMW", "*.flu")) File.Delete(antigo);
        }

        private HttpResponseMessage Fluxo(string faixa, string placa, int sequencia = 5)
        {
            return Post("/api/fluxo", new JObject
            {
                ["equipamento"] = "RD01", ["data"] = "2026-12-13", ["hora"] = "10:01:02", ["faixa"] = faixa, ["placa"] = placa,
                ["sequencia"] = sequencia, ["imagemBase64"] = Convert.ToBase64String(jpeg), ["tipo"] = "1"
            }.ToString());
        }

        private static void Faixa(string faixa, string url, string online)
        {
            // EnvOnline "S" makes the service send at once; "N" makes it store a .flu file for the
            // retry loop.
            Sql("INSERT INTO Faixas (Equipamento, Faixa, UrlServer, LaneKey, EnvOnline) VALUES ('RD01', @p0, @p1, @p2, @p3)", faixa, url, "K" + faixa, online);
        }

        private static string Status(string faixa)
        {
            return Valor("SELECT StatusEnvio FROM Faixas WHERE Faixa=@p0", faixa);
        }

        [Fact]
        public void Faixa_Online_Envia_Ao_Middleware_E_Registra()
        {
            Faixa("1", Receptor.Url, "S");
            string imagem = Pasta + "/Faixas/202612/RD01-2026_12-1.jpg";
            File.Delete(imagem);
            using (var receptor = new Receptor())
            {
                var r = Fluxo("1", "ONL1234");
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                Assert.Equal("Sucesso", (string)JObject.Parse(r.Texto())["mensagem"]);

                // Single: exactly one request must reach the middleware.
                var partes = receptor.Recebidos.Single();
                string passage = partes.Contents.Single(c => c.Headers.ContentDisposition.Name.Trim('"') == "passage").ReadAsStringAsync().Result;
                Assert.Equal("ONL1234", (string)JObject.Parse(passage)["plate"]);
                // captureTime is the record's data and hora; only the part before the timezone
                // offset is compared.
                Assert.Contains("\"captureTime\": \"2026-12-13T10:01:02.000", passage);
                Assert.Equal(jpeg, partes.Contents.Single(c => c.Headers.ContentDisposition.Name.Trim('"') == "images[0]").ReadAsByteArrayAsync().Result);
            }
            // StatusEnvio, the log and the image file are written after the reply, so they are
            // polled.
            Assert.True(Espera(() => Status("1") == "1"));
            // ImagemEnvio holds the path relative to the Faixas folder, with backslashes.
            Assert.Equal("\\202612\\RD01-2026_12-1.jpg", Valor("SELECT ImagemEnvio FROM Faixas WHERE Faixa='1'"));
            Assert.True(Espera(() => Directory.GetFiles(Pasta + "/Json/Logs", "FluxoMw_RD012026-12-13_10_01_02_*_1_ONL1234.json").Any()));
            Assert.True(Espera(() => File.Exists(imagem)));
        }

        [Fact]
        public void Middleware_Que_Recusa_Ou_Falta_Da_Erro_E_Status_0()
        {
            Faixa("1", Receptor.Url, "S");
            Faixa("2", Inalcancavel, "S");
            using (var receptor = new Receptor { Status = HttpStatusCode.BadRequest })
            {
                // A refusal from the middleware gives codigo -1 with the status name in the reply;
                // a lane whose middleware cannot be reached gives a Result-Server message.
                var r = Fluxo("1", "REC1234");
                Assert.Equal(-1, (int)JObject.Parse(r.Texto())["codigo"]);
                Assert.Contains("BadRequest", r.Texto());
            }
            var f = Fluxo("2", "REC1234");
            Assert.Equal(-1, (int)JObject.Parse(f.Texto())["codigo"]);
            Assert.Contains("Result-Server", f.Texto());
            // Both lanes end with StatusEnvio 0.
            Assert.True(Espera(() => Status("1") == "0" && Status("2") == "0"));
        }

        [Fact]
        public void Faixa_Offline_Guarda_Flu_Que_O_Laco_Reenvia()
        {
            Faixa("3", Receptor.Url, "N");
            string pasta = Pasta + "/OffLineMW";

            var r = Fluxo("3", "OFF1234");
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            // The offline reply comes before any send; the .flu name ends with the lane and the
            // plate.
            Assert.True(Espera(() => Directory.GetFiles(pasta, "*3_OFF1234.flu").Any()));

            using (var receptor = new Receptor())
            {
                // Once a listener is up, the retry loop sends the file and removes it; 30 seconds
                // allows for the loop's pace.
                Assert.True(Espera(() => !Directory.GetFiles(pasta, "*3_OFF1234.flu").Any(), 30));
                var passage = receptor.Recebidos.First().Contents.Single(c => c.Headers.ContentDisposition.Name.Trim('"') == "passage");
                Assert.Equal("OFF1234", (string)JObject.Parse(passage.ReadAsStringAsync().Result)["plate"]);
            }
        }

        [Fact]
        public void Fuso_Muda_So_O_Deslocamento_Da_Hora()
        {
            using (var receptor = new Receptor())
            {
                string log = "";
                HttpStatusCode code = 0;
                // Calls clsEnvioMw directly with "2" as the last argument; the capture time keeps
                // its local clock value.
                Assert.True(new ModuloRadar.clsEnvioMw(Receptor.Url).enviaImagens("K1", "ABC1234", new DateTime(2026, 12, 13, 10, 3, 0), jpeg, ref log, ref code, "2"));
                string passage = receptor.Recebidos.Single().Contents.Single(c => c.Headers.ContentDisposition.Name.Trim('"') == "passage").ReadAsStringAsync().Result;
                Assert.Contains("\"captureTime\": \"2026-12-13T10:03:00.000", passage);
            }
        }

        [Fact]
        public void Faixa_Desconhecida_Ou_Sequencia_Zero_Da_400()
        {
            // Lane 9 has no Faixas row, which gives 400 with "Erro BD-Cadastro"; a known lane with
            // sequence 0 gives 400 asking for Seq > 0.
            var r = Fluxo("9", "DES1234");
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("Erro: Erro BD-Cadastro", r.Texto());

            Faixa("1", Receptor.Url, "S");
            r = Fluxo("1", "DES1234", 0);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("Falta sequencia (Seq > 0)", r.Texto());
        }
    }
}
