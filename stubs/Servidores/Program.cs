// Stand-in for the outside servers that can't be had here: the FourSmart sign-in (UrlA) and
// posting (UrlP), and the plate server of AtualizaBancoDados and DradaRo. Not the real services.
// Usage: dotnet run -- <url> <plates file>; the plates file has one "equipment;plate;start;end"
// line a plate (dates yyyy-MM-dd).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8090";
string platesFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "placas.txt");

var tokens = new ConcurrentDictionary<string, string>();
var posted = new ConcurrentQueue<JsonObject>();
var app = WebApplication.Create();

// Plates of the file: equipment, plate, start and end of the window.
List<string[]> Plates() => File.ReadAllLines(platesFile).Select(l => l.Split(';')).Where(p => p.Length == 4).ToList();
bool Valid(string[] p, string date) => string.CompareOrdinal(p[2], date) <= 0 && string.CompareOrdinal(date, p[3]) <= 0;
// JSON with its Content-Length, as the real servers answer (DradaRo reads it).
IResult Json(object o) => Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(o), "application/json");
async Task<JsonNode> Body(HttpRequest r) => JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync());

// Sign-in: any user with a password gets a new token.
app.MapPost("/auth", async (HttpRequest r) =>
{
    var b = await Body(r);
    string user = (string)b?["username"], pass = (string)b?["password"];
    if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        return Results.Json(new { status = "Usuario invalido" }, statusCode: 401);
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = user;
    return Json(new { token });
});

// Posting: kept when it carries a token issued here.
app.MapPost("/posting/{tipo}", async (HttpRequest r, string tipo) =>
{
    string auth = r.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth.Substring(7)))
        return Results.Json(new { status = "Token invalido" }, statusCode: 401);
    posted.Enqueue(new JsonObject { ["tipo"] = tipo, ["ID"] = r.Query["ID"].ToString(), ["body"] = await Body(r) });
    return Json(new { status = "OK" });
});
app.MapGet("/posting", () => Json(posted.ToArray()));

// The equipment's plates with their count.
app.MapPost("/placas/equipamento", async (HttpRequest r) =>
{
    var b = await Body(r);
    string equipamento = b?["equiptoid"]?.ToString();
    var dados = Plates().Where(p => p[0] == equipamento)
        .Select(p => new { ORGAO = b["orgaoid"]?.ToString(), PLACA1 = p[1], DATAINICIO = p[2], DATAFINAL = p[3] }).ToList();
    return Json(new { registros = dados.Count, dados });
});

// codigo "0" when the plate is valid on the date for some equipment, "1" when it is not.
app.MapGet("/Placas", (string sPlaca, string sData) =>
    Json(new { codigo = Plates().Any(p => p[1] == sPlaca && Valid(p, sData)) ? "0" : "1" }));

// autorizacao when the plate is valid for the equipment on the date, else erro.
app.MapPost("/placas/checa", async (HttpRequest r) =>
{
    var b = await Body(r);
    string equipamento = b?["equiptoid"]?.ToString(), placa = b?["placa"]?.ToString(), data = b?["data"]?.ToString() ?? "";
    var p = Plates().FirstOrDefault(x => x[0] == equipamento && x[1] == placa && Valid(x, data.Length >= 10 ? data.Substring(0, 10) : data));
    return p != null ? Json(new { autorizacao = "Autorizada " + p[1] + " " + p[2] + "/" + p[3] })
                     : Json(new { erro = "Placa nao autorizada" });
});

app.Run(url);
