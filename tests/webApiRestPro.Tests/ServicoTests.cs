/*
 * Exercises the running service end to end over HTTP, with one xUnit fact per endpoint group,
 * through helpers imported statically from Apoio. Each fact seeds the rows it needs with Sql,
 * sends requests with Post, Http or multipart parts built by Parte, and checks the status with Ok.
 * It then verifies the side effects: it reads columns back with Valor, reads written files under
 * Pasta, or lists the requests captured at Servidores. Infracao, Consulta, Faixas and Identificado
 * build request bodies or seed data, and Descomprime undoes the Base64 and Deflate encoding of the
 * Query results.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static webApiRestPro.Tests.Apoio;

namespace webApiRestPro.Tests
{
    /// <summary>
    /// The endpoints of both parts, over HTTP against the started service, as its clients call them.
    /// </summary>
    public class ServicoTests
    {
        /// <summary>
        /// Base64 text of the Jpeg helper's bytes, computed once per instance and embedded as
        /// imagemBase64 in every Infracao body.
        /// </summary>
        private readonly string img = Convert.ToBase64String(Jpeg());

        public ServicoTests()
        {
            // Runs before every fact, because xUnit builds a new instance per test; the exact
            // COUNT(*) assertions in later facts depend on the database state LimpaBanco leaves.
            LimpaBanco();
        }

        /// <summary>
        /// The failure message carries the numeric status and the body text, so a mismatch shows
        /// what the server answered instead of only the two status names.
        /// </summary>
        private static void Ok(HttpResponseMessage r, HttpStatusCode esperado = HttpStatusCode.OK)
        {
            Assert.True(r.StatusCode == esperado, (int)r.StatusCode + " " + r.Texto());
        }

        [Fact]
        public void Paginas_Inicio_E_Ajuda_Listam_As_Apis_Das_Duas_Partes()
        {
            Assert.Contains("Home Page", Http.GetStringAsync(Url + "/").Result);

            string ajuda = Http.GetStringAsync(Url + "/Help").Result;
            foreach (var api in new[] { "POST api/fluxo", "POST api/notifications/new_user_identified.fcgi", "POST api/LacoImagem", "POST api/foursmart", "GET api/Brt" })
                Assert.Contains(api, ajuda);

            // Takes the Query help link from the Help HTML; if the href is absent, the captured
            // group is empty, the GET goes to the root page, and the asserts that follow fail.
            string link = Regex.Match(ajuda, "href=\"(/Help/Api/POST-api-Query)\"").Groups[1].Value;
            string pagina = Http.GetStringAsync(Url + link).Result;
            Assert.Contains("POST api/Query", pagina);
            Assert.Contains("ConsultaBD", pagina);
            Assert.Contains("application/json", pagina);
            // An unknown API id on the help route must give 404, not an empty help page.
            Assert.Equal(HttpStatusCode.NotFound, Http.GetAsync(Url + "/Help/Api/GET-api-nada").Result.StatusCode);
        }

        [Fact]
        public void Dispositivos_Login_E_Vida_Respondem_200()
        {
            // Both device calls carry their ids only in the query string and an empty body; only
            // the 200 status is checked.
            Ok(Http.PostAsync(Url + "/api/account/login.fcgi?device=1", new StringContent("")).Result);
            Ok(Http.PostAsync(Url + "/api/notifications/device_is_alive.fcgi?device_id=7", new StringContent("")).Result);
        }

        [Fact]
        public void Brt_Responde_Se_A_Placa_Esta_No_Arquivo()
        {
            // The answer is the string field result, "1" for a listed plate and "0" otherwise, so
            // the check depends on BRT2024 being present and ZZZ0000 absent.
            Assert.Equal("1", (string)JObject.Parse(Http.GetStringAsync(Url + "/api/Brt/BRT2024").Result)["result"]);
            Assert.Equal("0", (string)JObject.Parse(Http.GetStringAsync(Url + "/api/Brt/ZZZ0000").Result)["result"]);
        }

        [Fact]
        public void PassageTeste_Quer_Json_E_Imagem()
        {
            var m = new MultipartFormDataContent();
            Parte(m, Encoding.UTF8.GetBytes("{\"captureTime\":\"2026-12-13T10:00:00.000-03:00\",\"plate\":\"ABC1234\"}"), "passage", "passage");
            Parte(m, Jpeg(), "images[0]", "image");
            Ok(Http.PostAsync(Url + "/api/passageTeste/LK1", m).Result);

            // This body has neither captureTime nor an image part and must get 400; the fact does
            // not tell which missing piece causes the rejection.
            m = new MultipartFormDataContent();
            Parte(m, Encoding.UTF8.GetBytes("{\"plate\":\"ABC1234\"}"), "passage", "passage");
            Ok(Http.PostAsync(Url + "/api/passageTeste/LK1", m).Result, HttpStatusCode.BadRequest);
        }

        [Fact]
        public void FluxoVolVel_Grava_Para_Equipamento_Conhecido()
        {
            // FluxoVolVel only inserts for an equipment already in Equipamentos.
            Sql("INSERT INTO Equipamentos VALUES ('RD01')");
            string corpo = "{\"equipamento\":\"RD01\",\"faixa\":\"2\",\"data\":\"2026-12-13\",\"periodoIni\":\"10:00\",\"periodoFim\":\"10:15\",\"intervaloVel\":\"40-60\",\"Quantidade\":17,\"domEnvio\":\"1\"}";
            var r = Post("/api/FluxoVolVel", corpo);
            Ok(r);
            Assert.Equal(1, (int)JObject.Parse(r.Texto())["codigo"]);
            Assert.Equal("17", Valor("SELECT Quantidade FROM VolumetriaVel WHERE Equipamento='RD01' AND Faixa='2' AND IntervaloVel='40-60'"));

            // A domEnvio containing an apostrophe must be stored verbatim; the newest row is found
            // by its highest Id.
            Ok(Post("/api/FluxoVolVel", corpo.Replace("\"domEnvio\":\"1\"", "\"domEnvio\":\"d'Oeste\"")));
            Assert.Equal("d'Oeste", Valor("SELECT DomEnvio FROM VolumetriaVel WHERE Id=(SELECT MAX(Id) FROM VolumetriaVel)"));

            r = Post("/api/FluxoVolVel", corpo.Replace("RD01", "RD99"));
            Ok(r, HttpStatusCode.BadRequest);
            Assert.Contains("Equipamento nao cadastrado: RD99", r.Texto());

            // The Replace also removes the trailing comma, so the body stays valid JSON and only
            // the faixa field is missing.
            r = Post("/api/FluxoVolVel", corpo.Replace("\"faixa\":\"2\",", ""));
            Ok(r, HttpStatusCode.BadRequest);
            Assert.Contains("Erro: Falta faixa", r.Texto());
            // Two rows come from the two accepted posts; neither rejected post inserted anything.
            Assert.Equal("2", Valor("SELECT COUNT(*) FROM VolumetriaVel"));
        }

        /// <summary>
        /// The equipamento is concatenated unescaped, so the caller can put path segments such as
        /// ../../Fora into the body.
        /// </summary>
        private string Infracao(string equipamento)
        {
            return "{\"equipamento\":\"" + equipamento + "\",\"data\":\"2026-12-13\",\"hora\":\"10:20:30\",\"faixa\":\"2\",\"placa\":\"ABC1234\",\"Local\":\"Av Brasil\"," +
                   "\"LimiteLocal\":\"60\",\"sequencia\":9,\"imagemBase64\":\"" + img + "\",\"tipo\":\"1\",\"vMedido\":\"81\",\"vConsiderada\":\"74\"," +
                   "\"enquadramento\":\"7455\",\"afericao\":\"2026-01-10\",\"certificado\":\"C-1\",\"flagFinal\":\"N\",\"totalFinal\":1}";
        }

        [Fact]
        public void Infracoes_Grava_Registro_E_Foto()
        {
            Sql("INSERT INTO Equipamentos VALUES ('RD01')");
            // Built from equipamento RD01, date 20261213, time 102030, faixa 2 and sequencia 9,
            // giving RD012026121310203029.jpg in Foto_RD01/2026_12_13. The file is deleted first
            // so the length check reads the file from this run.
            string foto = Pasta + "/Infracoes/Foto_RD01/2026_12_13/RD01202612131020302" + "9.jpg";
            File.Delete(foto);
            var r = Post("/api/Infracoes", Infracao("RD01"));
            Ok(r);
            // The Imagem column keeps only the file name, not the folder.
            Assert.Equal("RD012026121310203029.jpg|81|ABC1234", Valor("SELECT CONCAT(Imagem,'|',VMedido,'|',Placa) FROM Infracoes"));
            // The body carried the photo as Base64; the decoded file must have the same byte count
            // as the source JPEG.
            Assert.Equal(Jpeg().Length, File.ReadAllBytes(foto).Length);

            // An equipamento that climbs out of the folder gets 400, adds no row and creates no
            // folder beside Infracoes.
            r = Post("/api/Infracoes", Infracao("../../Fora"));
            Ok(r, HttpStatusCode.BadRequest);
            Assert.Contains("Erro: Dados Inválidos", r.Texto());
            Assert.Equal("1", Valor("SELECT COUNT(*) FROM Infracoes"));
            Assert.False(Directory.Exists(Pasta + "/Fora"));

            // The photo cannot be written (a folder stands at its name).
            File.Delete(foto);
            // The directory is removed right after the request and before any assert, so a failing
            // assert cannot leave it in the way of later runs.
            Directory.CreateDirectory(foto);
            r = Post("/api/Infracoes", Infracao("RD01"));
            Directory.Delete(foto);
            // When the image cannot be saved, the reply is 500 with the text "Salvar Imagem".
            Ok(r, HttpStatusCode.InternalServerError);
            Assert.Contains("Salvar Imagem", r.Texto());
        }

        [Fact]
        public void Detecta_Grava_Lap_Da_Camera_Conhecida()
        {
            Sql("INSERT INTO Cameras VALUES ('7')");
            string corpo = "{\"ID\":1,\"Placa\":\"ABC1234\",\"DataHora\":\"2026-12-13 10:00:00\",\"Camera\":{\"Numero\":\"7\",\"Latitude\":-23.5,\"Longitude\":-46.6}}";
            var r = Post("/api/detecta", corpo);
            Ok(r);
            Assert.Contains("Movimento Registrado", r.Texto());
            Assert.Equal("7|ABC1234", Valor("SELECT CONCAT(Camera,'|',Placa) FROM LapRadar"));

            // The only quoted "7" in the body is Camera.Numero, so this sends camera 8, which is
            // not registered; the request gets 400 and no row.
            Ok(Post("/api/detecta", corpo.Replace("\"7\"", "\"8\"")), HttpStatusCode.BadRequest);
            Assert.Equal("1", Valor("SELECT COUNT(*) FROM LapRadar"));
        }

        [Fact]
        public void LacoImagem_Grava_Registro_E_Imagem_No_Caminho_Do_Banco()
        {
            Sql("INSERT INTO Lacos VALUES ('L01')");
            byte[] jpeg = Jpeg();
            var m = new MultipartFormDataContent();
            // The part names DadosOcr and ImagemOcr are the names the endpoint looks for; the file
            // names are incidental.
            Parte(m, Encoding.UTF8.GetBytes("{\"idLaco\":\"L01\",\"Data\":\"2026-12-13\",\"Hora\":\"10:11:12\",\"Faixa\":\"1\",\"Placa\":\"ABC1234\",\"Sequencia\":\"3\"}"), "DadosOcr", "dados.json");
            Parte(m, jpeg, "ImagemOcr", "imagem.jpg");
            Ok(Http.PostAsync(Url + "/api/LacoImagem", m).Result);
            // The server chooses the image path and stores it in the Tipo 'I' row without the .jpg
            // extension, relative to the Imagens folder.
            string caminho = Valor("SELECT Imagem FROM RegistrosLaco WHERE IdLaco='L01' AND Tipo='I'");
            Assert.Equal(jpeg, File.ReadAllBytes(Pasta + "/Imagens" + caminho + ".jpg"));

            // Same loop with a new time and sequence but no ImagemOcr part: 400, and the first row
            // stays the only one.
            m = new MultipartFormDataContent();
            Parte(m, Encoding.UTF8.GetBytes("{\"idLaco\":\"L01\",\"Data\":\"2026-12-13\",\"Hora\":\"10:11:13\",\"Faixa\":\"1\",\"Placa\":\"ABC1234\",\"Sequencia\":\"4\"}"), "DadosOcr", "dados.json");
            var r = Http.PostAsync(Url + "/api/LacoImagem", m).Result;
            Ok(r, HttpStatusCode.BadRequest);
            Assert.Contains("Falta Imagem Tipo I/P", r.Texto());
            Assert.Equal("1", Valor("SELECT COUNT(*) FROM RegistrosLaco"));
        }

        /// <summary>
        /// parametros is a comma list of SQL-style literals with their quotes included. The key is
        /// spelled Paramentros, as in the QueryBI query string. Tipo picks the reply form: J, D, X,
        /// L, V or E in the facts below.
        /// </summary>
        private static string Consulta(string proc, string parametros, string tipo)
        {
            return new JObject { ["Consulta"] = proc, ["Paramentros"] = parametros, ["Tipo"] = tipo }.ToString();
        }

        /// <summary>
        /// Decodes the Base64 text, then inflates raw Deflate data with no zlib or gzip header. The
        /// inner using closes the Deflate stream before ToArray reads the buffer.
        /// </summary>
        private static byte[] Descomprime(string base64)
        {
            using (var saida = new MemoryStream())
            {
                using (var d = new DeflateStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
                    d.CopyTo(saida);
                return saida.ToArray();
            }
        }

        private static void Faixas()
        {
            // Seeds two lanes of RD01: lane 1 with K1 and EnvOnline S, and lane 2 with K2 and N.
            Sql("INSERT INTO Faixas (Equipamento, Faixa, UrlServer, LaneKey, EnvOnline) VALUES ('RD01','1','http://a/1','K1','S'), ('RD01','2','http://a/2','K2','N')");
        }

        [Fact]
        public void Query_Devolve_Json_Deflate_Xml_E_Executa()
        {
            Faixas();
            Sql("INSERT INTO Equipamentos VALUES ('RD01')");
            string lista = "'RD01','2'";

            // With J, result is an array of tables, so [0][0] is the first row of the first table.
            var j = JObject.Parse(Post("/api/Query", Consulta("SelLaneKey", lista, "J")).Texto());
            Assert.Equal("K2", (string)j["result"][0][0]["LaneKey"]);

            // With D, result is the same JSON compressed and Base64-encoded; ASCII decoding is
            // enough here because the seeded values are ASCII.
            var d = JObject.Parse(Post("/api/Query", Consulta("SelLaneKey", lista, "D")).Texto());
            Assert.Equal("http://a/2", (string)JArray.Parse(Encoding.ASCII.GetString(Descomprime((string)d["result"])))[0][0]["UrlServer"]);

            // With X, result is compressed DataSet XML that ReadXml loads back into tables.
            var x = JObject.Parse(Post("/api/Query", Consulta("SelLaneKey", lista, "X")).Texto());
            var ds = new DataSet();
            ds.ReadXml(new MemoryStream(Descomprime((string)x["result"])));
            Assert.Equal("N", ds.Tables[0].Rows[0]["EnvOnline"]);

            // With E, the procedure is executed. The C# literal yields single backslashes, and
            // they must survive into ImagemEnvio.
            var e = Post("/api/Query", Consulta("UpdEnvio", "'RD01','2',1,'\\202612\\x.jpg','2026-12-13'", "E"));
            Ok(e);
            Assert.Equal("1", (string)JObject.Parse(e.Texto())["result"]);
            Assert.Equal("1|\\202612\\x.jpg", Valor("SELECT CONCAT(StatusEnvio,'|',ImagemEnvio) FROM Faixas WHERE Faixa='2'"));

            // With V, result is a single string, here starting with OK; the inserted row holds
            // quantity 5.
            var v = JObject.Parse(Post("/api/Query", Consulta("RegVolumetriaVelExt", "'RD01','1','2026-12-13','10:00','10:15','0-40','5','1'", "V")).Texto());
            Assert.StartsWith("OK", (string)v["result"]);
            Assert.Equal("5", Valor("SELECT Quantidade FROM VolumetriaVel"));

            // An unknown procedure gives 400 with codigo -1 and a message naming it.
            var erro = Post("/api/Query", Consulta("Inexistente", lista, "V"));
            Ok(erro, HttpStatusCode.BadRequest);
            Assert.Equal(-1, (int)JObject.Parse(erro.Texto())["codigo"]);
            Assert.Contains("Query Inexistente", erro.Texto());

            Ok(Post("/api/Query", Consulta("Inexistente", lista, "J")), HttpStatusCode.BadRequest);
            // A parameter list with a stray double quote gets 400, and result echoes the offending
            // text.
            erro = Post("/api/Query", Consulta("SelLaneKey", "'RD01',\"2", "V"));
            Ok(erro, HttpStatusCode.BadRequest);
            Assert.Contains("\"2", (string)JObject.Parse(erro.Texto())["result"]);

            // Lane 3 holds a non-ASCII URL, so this D reply is decoded as UTF-8 and the character
            // must survive compression.
            Sql("INSERT INTO Faixas (Equipamento, Faixa, UrlServer, LaneKey) VALUES ('RD01','3','http://a/São','K3')");
            d = JObject.Parse(Post("/api/Query", Consulta("SelLaneKey", "'RD01','3'", "D")).Texto());
            Assert.Contains("http://a/São", Encoding.UTF8.GetString(Descomprime((string)d["result"])));
        }

        [Fact]
        public void QueryBI_Por_Get_E_Post()
        {
            Faixas();
            // QueryBI takes the same three fields in the query string; each call appends its Tipo
            // letter.
            string url = Url + "/api/QueryBI?Consulta=SelLaneKey&Paramentros='RD01','1'&Tipo=";

            Assert.Equal("K1", (string)JObject.Parse(Http.GetStringAsync(url + "J").Result)["result"][0][0]["LaneKey"]);
            var d = JObject.Parse(Http.GetStringAsync(url + "D").Result);
            Assert.Contains("\"K1\"", Encoding.ASCII.GetString(Descomprime((string)d["result"])));
            var x = JObject.Parse(Http.GetStringAsync(url + "X").Result);
            Assert.Contains("<LaneKey>K1</LaneKey>", Encoding.UTF8.GetString(Descomprime((string)x["result"])));
            var ds = new DataSet();
            // With L, result is uncompressed XML text, read directly from a StringReader.
            ds.ReadXml(new StringReader((string)JObject.Parse(Http.GetStringAsync(url + "L").Result)["result"]));
            Assert.Equal("K1", ds.Tables[0].Rows[0]["LaneKey"]);

            Assert.Equal("K2", (string)JObject.Parse(Post("/api/QueryBI", Consulta("SelLaneKey", "'RD01','2'", "J")).Texto())["result"][0][0]["LaneKey"]);
            // The fields come in a different order and the parameters are percent-encoded, yet V
            // must still return the lane-2 value.
            string codificada = Url + "/api/QueryBI?Tipo=V&Paramentros=" + Uri.EscapeDataString("'RD01','2'") + "&Consulta=SelLaneKey";
            Assert.Equal("http://a/2", (string)JObject.Parse(Http.GetStringAsync(codificada).Result)["result"]);

            // E also works by GET; lane 1's StatusEnvio becomes 1.
            var r = Http.GetAsync(Url + "/api/QueryBI?Consulta=UpdEnvio&Paramentros='RD01','1',1,'x.jpg','2026-12-13'&Tipo=E").Result;
            Ok(r);
            Assert.Equal("1", Valor("SELECT StatusEnvio FROM Faixas WHERE Faixa='1'"));

            Ok(Http.GetAsync(url.Replace("SelLaneKey", "Inexistente") + "J").Result, HttpStatusCode.BadRequest);
            // An unknown Tipo letter gets 400 with the text PARÂMETRO INVÁLIDO.
            r = Http.GetAsync(url + "Z").Result;
            Ok(r, HttpStatusCode.BadRequest);
            Assert.Contains("PARÂMETRO INVÁLIDO", r.Texto());
        }

        /// <summary>
        /// Sends card_value, device_id 9 and time as Unix seconds in a form-style body.
        /// </summary>
        private static HttpResponseMessage Identificado(string tag, long tempo)
        {
            return Http.PostAsync(Url + "/api/notifications/new_user_identified.fcgi",
                new StringContent("card_value=" + tag + "&device_id=9&time=" + tempo)).Result;
        }

        [Fact]
        public void Antena_Registra_Tag_Conhecida_Uma_Vez_Por_Intervalo()
        {
            Sql("INSERT INTO Tags VALUES ('123456')");
            // Antenna 9 maps to point 3, which the stored row must carry.
            Sql("INSERT INTO Antenas VALUES ('9', 3)");
            long agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            Ok(Identificado("123456", agora));
            Assert.Equal("3", Valor("SELECT Ponto FROM RegistrosAntena WHERE Tag='123456'"));

            // A read 10 seconds later is dropped, while one 61 seconds after the first is stored,
            // so the repeat window lies between those two gaps.
            Ok(Identificado("123456", agora + 10));
            Assert.Equal("1", Valor("SELECT COUNT(*) FROM RegistrosAntena"));
            Ok(Identificado("123456", agora + 61));
            Assert.Equal("2", Valor("SELECT COUNT(*) FROM RegistrosAntena"));

            // An unregistered tag gets 400 and adds no row.
            Ok(Identificado("654321", agora), HttpStatusCode.BadRequest);
            Assert.Equal("2", Valor("SELECT COUNT(*) FROM RegistrosAntena"));
        }

        [Fact]
        public void FourSmart_Envia_O_Corpo_Com_O_Token()
        {
            // A unique mark lets Single find this request among everything the recorder at
            // Servidores has captured.
            string marca = Guid.NewGuid().ToString("N");
            var r = Post("/api/foursmart/ocr?ID=42", "{\"marca\":\"" + marca + "\",\"placas\":[\"ABC1234\"]}");
            Ok(r);
            Assert.Equal("{\"codigo\":1,\"status\":\"OK\"}", JObject.Parse(r.Texto()).ToString(Newtonsoft.Json.Formatting.None));
            // The recorder lists each forwarded request with its body, the route segment as tipo
            // and the query ID.
            var guardado = JArray.Parse(Http.GetStringAsync(Servidores + "/posting").Result).Single(p => (string)p["body"]["marca"] == marca);
            Assert.Equal("ocr", (string)guardado["tipo"]);
            Assert.Equal("42", (string)guardado["ID"]);

            // A body that is not JSON gets 500 with the text "Erro: Envio Inválidos".
            r = Post("/api/foursmart/ocr?ID=43", "isto nao e json");
            Ok(r, HttpStatusCode.InternalServerError);
            Assert.Contains("Erro: Envio Inválidos", r.Texto());
        }
    }
}
