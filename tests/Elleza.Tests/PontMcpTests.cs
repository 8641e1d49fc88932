/*
 * Drives PontMcp with an in-memory HttpMessageHandler as the MCP server. PontMcp reads JSON-RPC
 * lines from a reader, relays them by HTTP and writes replies as lines. The handler records each
 * request's headers and body and answers through a delegate chosen per test. Executer joins the
 * input lines with newlines and runs the bridge to the end, expecting exit code 0. It then parses
 * every non-empty line written so far. The cases cover relay headers, SSE answers, parse errors,
 * missing configuration, timeouts and cancellation.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Elleza.Core.Mcp;

namespace Elleza.Tests;

public class PontMcpTests
{
    /// <summary>
    /// Valid https endpoint shared by most cases.
    /// </summary>
    private const string Url = "https://ecole.elleza.si/mcp";

    /// <summary>L'espace vu par le pont : chaque requête reçue, et la réponse que le test lui fait.</summary>
    private sealed class Espace(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> repondre) : HttpMessageHandler
    {
        /// <summary>
        /// Kept in arrival order, so index 0 is the first relayed request.
        /// </summary>
        public readonly List<(Dictionary<string, string> Entetes, string Corps)> Recues = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Request and content headers are merged into one dictionary, multiple values joined
            // by commas. Content is dereferenced unconditionally, so each relayed request is
            // expected to carry a body.
            var entetes = r.Headers.Concat(r.Content!.Headers).ToDictionary(h => h.Key, h => string.Join(",", h.Value));
            // The request is recorded before the responder runs, so it still counts when the
            // responder throws or waits until cancelled.
            Recues.Add((entetes, await r.Content.ReadAsStringAsync(ct)));
            return await repondre(r, ct);
        }
    }

    /// <summary>
    /// Always status 200; the media type can be swapped, as the SSE case does with
    /// text/event-stream.
    /// </summary>
    private static HttpResponseMessage Json(string json, string genre = "application/json") =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, genre) };

    /// <summary>Fait passer les lignes par le pont ; rend ce qu'il a écrit sur sa sortie, depuis le début.</summary>
    private static async Task<List<JsonNode>> Executer(PontMcp pont, StringWriter sortie, params string[] lignes)
    {
        // Lines are joined with "\n", so the reader sees them one per line.
        Assert.Equal(0, await pont.ExecuterAsync(new StringReader(string.Join("\n", lignes))));
        // The writer accumulates across calls, so a second run on the same bridge returns earlier
        // replies too. That is why the tools/call reply is read at index 1.
        return sortie.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToList();
    }

    /// <summary>
    /// Builds the writer first and hands it to the factory, so the bridge writes exactly where the
    /// results are read.
    /// </summary>
    private static Task<List<JsonNode>> Executer(Func<TextWriter, PontMcp> pont, params string[] lignes)
    {
        var sortie = new StringWriter();
        return Executer(pont(sortie), sortie, lignes);
    }

    [Fact]
    public async Task Relaie_avec_le_jeton_et_la_version_negociee()
    {
        // The responder tells the two calls apart by the Mcp-Name header. Only tools/call carries
        // it and gets the id 2 result; anything else gets the initialize answer.
        var espace = new Espace((r, _) => Task.FromResult(Json(r.Headers.Contains("Mcp-Name")
            ? """{"jsonrpc":"2.0","id":2,"result":{"content":[]}}"""
            : """{"jsonrpc":"2.0","id":1,"result":{"protocolVersion":"2025-06-18"}}""")));
        var sortie = new StringWriter();
        // The token's surrounding spaces must disappear from the Authorization header: " ck_jeton
        // " becomes "Bearer ck_jeton".
        var pont = new PontMcp(Url, " ck_jeton ", sortie, TextWriter.Null, espace);

        var init = await Executer(pont, sortie, """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""");
        Assert.Equal("2025-06-18", (string?)init.Single()["result"]!["protocolVersion"]);
        var (entetes, corps) = espace.Recues[0];
        Assert.Equal("Bearer ck_jeton", entetes["Authorization"]);
        Assert.Equal("initialize", entetes["Mcp-Method"]);
        // No protocol version header is sent before initialize has negotiated one.
        Assert.False(entetes.ContainsKey("MCP-Protocol-Version"));
        Assert.Contains("\"protocolVersion\":\"2025-06-18\"", corps);

        var appel = await Executer(pont, sortie, """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"écho"}}""");
        Assert.NotNull(appel[1]["result"]);
        entetes = espace.Recues[1].Entetes;
        // Once negotiated, the version travels as a header on later requests.
        Assert.Equal("2025-06-18", entetes["MCP-Protocol-Version"]);
        // The non-ASCII tool name "écho" is sent as its UTF-8 bytes in base64, wrapped in
        // =?base64? and ?=.
        Assert.Equal("=?base64?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("écho")) + "?=", entetes["Mcp-Name"]);
    }

    [Fact]
    public async Task Lit_une_reponse_SSE()
    {
        // Two data lines with CRLF endings join into one JSON message. The trailing event has an
        // empty data field, and Single below shows it produces no output.
        var espace = new Espace((_, _) => Task.FromResult(Json(
            "event: message\r\ndata: {\"jsonrpc\":\"2.0\",\r\ndata: \"id\":5,\"result\":{}}\r\n\r\ndata:\n\n", "text/event-stream")));
        var sortie = await Executer(s => new PontMcp(Url, "j", s, TextWriter.Null, espace),
            """{"jsonrpc":"2.0","id":5,"method":"ping"}""");
        Assert.Equal(5, (int)sortie.Single()["id"]!);
    }

    [Fact]
    public async Task Une_ligne_illisible_recoit_32700()
    {
        // The handler throws if reached; the later Empty check proves unparsable input never
        // leaves the bridge.
        var espace = new Espace((_, _) => throw new InvalidOperationException());
        var sortie = await Executer(s => new PontMcp(Url, "j", s, TextWriter.Null, espace), "{pas du json");
        Assert.Equal(-32700, (int)sortie.Single()["error"]!["code"]!);
        Assert.Empty(espace.Recues);
    }

    /// <summary>
    /// Rows: empty URL, a non-http scheme, and a blank token. The error message and the log must
    /// begin with, or contain, the name of the missing variable.
    /// </summary>
    [Theory]
    [InlineData("", "ck_jeton", "ELLEZA_URL")]
    [InlineData("ftp://ecole.elleza.si/mcp", "ck_jeton", "ELLEZA_URL")]
    [InlineData(Url, "  ", "ELLEZA_MCP_JETON")]
    public async Task Sans_adresse_ni_jeton_le_pont_le_dit(string url, string jeton, string manque)
    {
        var journal = new StringWriter();
        var espace = new Espace((_, _) => throw new InvalidOperationException());
        // The second line has no id, so as a notification it gets no reply, leaving exactly one
        // error line.
        var sortie = await Executer(s => new PontMcp(url, jeton, s, journal, espace),
            """{"jsonrpc":"2.0","id":"a","method":"tools/list"}""", """{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        var erreur = sortie.Single();
        Assert.Equal("a", (string?)erreur["id"]);
        Assert.Equal(PontMcp.CodePont, (int)erreur["error"]!["code"]!);
        Assert.StartsWith(manque, (string?)erreur["error"]!["message"]);
        Assert.Contains(manque, journal.ToString());
        Assert.Empty(espace.Recues);
    }

    [Fact]
    public async Task Pas_de_reponse_a_temps()
    {
        // The responder waits until its token is cancelled; its return value is never reached.
        var espace = new Espace(async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return null!; });
        // A 200 ms limit, so the timeout error comes back quickly with the original id 7.
        var sortie = await Executer(s => new PontMcp(Url, "j", s, TextWriter.Null, espace, TimeSpan.FromMilliseconds(200)),
            """{"jsonrpc":"2.0","id":7,"method":"tools/list"}""");
        Assert.Equal(7, (int)sortie.Single()["id"]!);
        Assert.Contains("n'a pas répondu", (string?)sortie.Single()["error"]!["message"]);
    }

    [Fact]
    public async Task Une_requete_annulee_ne_recoit_rien()
    {
        // The cancel notification names request 8. The bridge then writes nothing for it, and the
        // handler still saw only the one tools/call request.
        var espace = new Espace(async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return null!; });
        var sortie = await Executer(s => new PontMcp(Url, "j", s, TextWriter.Null, espace),
            """{"jsonrpc":"2.0","id":8,"method":"tools/call","params":{"name":"long"}}""",
            """{"jsonrpc":"2.0","method":"notifications/cancelled","params":{"requestId":8}}""");
        Assert.Empty(sortie);
        Assert.Single(espace.Recues);
    }
}
