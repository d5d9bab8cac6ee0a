/*
 * Shared helpers for the integration tests. They send HTTP calls to the running service, read and
 * write its MySQL tables with @p0, @p1... parameters, and build a small JPEG. They also rewrite
 * App.config settings in memory and poll for effects that happen after a reply. Receptor listens
 * on a local port as a lane middleware and records each multipart request. Tests run one at a time
 * because they share those tables, files, settings and the listener port.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using MySqlConnector;
using Xunit;

// The tests share the stand-ins, the service's tables and the settings: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace webApiRestPro.Tests
{
    /// <summary>
    /// Helpers of the tests: the started service (BACKEND_URL), the SQL stand-in, a JPEG, settings.
    /// </summary>
    public static class Apoio
    {
        /// <summary>
        /// BACKEND_URL overrides the service address; Servidores is the fixed address of the server
        /// that answers sign-in, posting and plate queries.
        /// </summary>
        public static readonly string Url = Environment.GetEnvironmentVariable("BACKEND_URL") ?? "http://127.0.0.1:8080";
        public const string Servidores = "http://127.0.0.1:8090";
        /// <summary>
        /// Root folder where the service writes images, logs and .flu files, as the FluxoTests
        /// paths built on it show.
        /// </summary>
        public const string Pasta = "/tmp/backend";
        public static readonly HttpClient Http = new HttpClient();

        public static HttpResponseMessage Post(string caminho, string json)
        {
            // .Result blocks until the reply arrives; a non-success status comes back as a
            // response, not an exception.
            return Http.PostAsync(Url + caminho, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        public static string Texto(this HttpResponseMessage r)
        {
            return r.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Returns the added part so the caller can still change its headers.
        /// </summary>
        public static ByteArrayContent Parte(MultipartFormDataContent m, byte[] dados, string nome, string arquivo)
        {
            var parte = new ByteArrayContent(dados);
            m.Add(parte, nome, arquivo);
            return parte;
        }

        public static byte[] Jpeg()
        {
            using (var bmp = new Bitmap(32, 24))
            using (var mem = new MemoryStream())
            {
                // A 32x24 blue image is enough to be a valid JPEG payload for the image fields of
                // the requests.
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Blue);
                bmp.Save(mem, ImageFormat.Jpeg);
                return mem.ToArray();
            }
        }

        public static void Sql(string sql, params object[] valores)
        {
            // Each call opens and disposes its own connection, so no state is carried between
            // statements.
            using (var c = Conexao())
            using (var cmd = Comando(c, sql, valores))
                cmd.ExecuteNonQuery();
        }

        public static string Valor(string sql, params object[] valores)
        {
            using (var c = Conexao())
            using (var cmd = Comando(c, sql, valores))
                return Convert.ToString(cmd.ExecuteScalar());
        }

        /// <summary>Empties every table of the stand-in.</summary>
        public static void LimpaBanco()
        {
            // Only rows are deleted; a table the service starts using must be added here, or its
            // rows carry over from one test to the next.
            foreach (var t in new[] { "Equipamentos", "Faixas", "VolumetriaVel", "Infracoes", "Cameras", "LapRadar", "Lacos",
                                      "RegistrosLaco", "Tags", "Antenas", "RegistrosAntena", "Veiculos" })
                Sql("DELETE FROM " + t);
        }

        private static MySqlConnection Conexao()
        {
            var c = new MySqlConnection("Server=127.0.0.1;Database=Trafego;User ID=teste");
            c.Open();
            return c;
        }

        private static MySqlCommand Comando(MySqlConnection c, string sql, object[] valores)
        {
            var cmd = new MySqlCommand(sql, c);
            // Values bind by position as @p0, @p1..., the names the SQL text must use, as in
            // FluxoTests.Faixa.
            for (int i = 0; i < valores.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, valores[i]);
            return cmd;
        }

        /// <summary>
        /// Sets one of the settings read from App.config, in the configuration that
        /// ConfigurationManager keeps (Mono builds AppSettings anew from it at every read).
        /// </summary>
        public static void Ajuste(string chave, string valor)
        {
            // This read makes ConfigurationManager load its configuration system before reflection
            // looks for it.
            ConfigurationManager.AppSettings.Get(chave);
            // Finds the static field whose type is named IInternalConfigSystem, then the
            // Configuration it holds. The setting is changed there, so later AppSettings reads
            // return the new value.
            object sistema = typeof(ConfigurationManager).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                .First(f => f.FieldType.Name == "IInternalConfigSystem").GetValue(null);
            var cfg = (Configuration)sistema.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(f => f.FieldType == typeof(Configuration)).GetValue(sistema);
            // A key absent from App.config gives null here and the call throws.
            cfg.AppSettings.Settings[chave].Value = valor;
        }

        public static bool Espera(Func<bool> condicao, int segundos = 15)
        {
            // Polls every 200 ms until the condition holds or time runs out, then checks once more
            // so a change at the deadline still counts; 15 seconds allows about 75 checks.
            for (var fim = DateTime.Now.AddSeconds(segundos); DateTime.Now < fim; Thread.Sleep(200))
                if (condicao()) return true;
            return condicao();
        }
    }

    /// <summary>
    /// A middleware for the fluxo tests: keeps each multipart request it gets and answers with Status.
    /// </summary>
    public sealed class Receptor : IDisposable
    {
        /// <summary>
        /// Atende never looks at the path, so any request to the listener's prefix is recorded.
        /// </summary>
        public const string Url = "http://127.0.0.1:18095/passage";
        public HttpStatusCode Status = HttpStatusCode.OK;
        public readonly List<MultipartMemoryStreamProvider> Recebidos = new List<MultipartMemoryStreamProvider>();
        private readonly HttpListener ouvinte = new HttpListener();

        public Receptor()
        {
            ouvinte.Prefixes.Add("http://127.0.0.1:18095/");
            // Start fails if the port is already taken, so only one Receptor may live at a time;
            // tests dispose it with using.
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves one request at a time on its own thread: the body is parsed as multipart using
        /// the request's Content-Type, stored, and answered with the current Status. Any exception
        /// is swallowed, including the one raised when Dispose closes the listener; the loop then
        /// ends because IsListening is false.
        /// </summary>
        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                try
                {
                    var ctx = ouvinte.GetContext();
                    var corpo = new StreamContent(ctx.Request.InputStream);
                    corpo.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
                    var partes = corpo.ReadAsMultipartAsync().Result;
                    // Locked because this thread adds entries while the test thread reads them.
                    lock (Recebidos) Recebidos.Add(partes);
                    // Status is read per request, so a test can set it to make the middleware
                    // refuse.
                    ctx.Response.StatusCode = (int)Status;
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            ouvinte.Close();
        }
    }
}
