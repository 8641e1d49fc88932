/*
 * Covers ClientsIa, which writes the settings an AI client needs to reach an MCP address with a
 * bearer token, merges them into that client's existing file, and validates tokens and addresses.
 * JSON clients get an elleza entry under their own root key, mcpServers or servers. One client
 * gets a TOML table instead. The desktop client launches this program with the mcp argument and
 * passes the address and token through environment variables rather than a header.
 */
using System.Text.Json.Nodes;
using Elleza.Core.Assistants;

namespace Elleza.Tests;

public class ClientsIaTests
{
    private static readonly Uri Mcp = new("https://ecole.elleza.si/mcp");
    private static readonly string Jeton = "ck_" + new string('b', 43);

    /// <summary>
    /// Picks the elleza entry under the client's root key.
    /// </summary>
    private static JsonNode Entree(string contenu, string cle) => JsonNode.Parse(contenu)![cle]!["elleza"]!;

    [Fact]
    public void Chaque_client_declare_l_adresse_et_le_jeton()
    {
        var code = JsonNode.Parse(ClientsIa.ClaudeCode(Mcp, Jeton))!;
        Assert.Equal(("http", Mcp.AbsoluteUri, "Bearer " + Jeton),
            ((string?)code["type"], (string?)code["url"], (string?)code["headers"]!["Authorization"]));

        // The token travels in ELLEZA_MCP_JETON, next to ELLEZA_URL, rather than in an
        // Authorization header.
        var bureau = Entree(ClientsIa.ClaudeDesktop(null, @"C:\Elleza\Elleza.exe", Mcp, Jeton), "mcpServers");
        Assert.Equal(@"C:\Elleza\Elleza.exe", (string?)bureau["command"]);
        Assert.Equal("mcp", (string?)bureau["args"]![0]);
        Assert.Equal((Mcp.AbsoluteUri, Jeton), ((string?)bureau["env"]!["ELLEZA_URL"], (string?)bureau["env"]!["ELLEZA_MCP_JETON"]));

        // Empty existing text is accepted and yields a fresh file.
        var cursor = Entree(ClientsIa.Cursor("", Mcp, Jeton), "mcpServers");
        Assert.Equal((Mcp.AbsoluteUri, "Bearer " + Jeton), ((string?)cursor["url"], (string?)cursor["headers"]!["Authorization"]));

        var vscode = Entree(ClientsIa.VsCode(null, Mcp, Jeton), "servers");
        Assert.Equal(("http", Mcp.AbsoluteUri), ((string?)vscode["type"], (string?)vscode["url"]));

        // The TOML output is compared exactly, with LF line ends and the header written as an
        // inline table.
        Assert.Equal($"[mcp_servers.elleza]\nurl = \"{Mcp.AbsoluteUri}\"\nhttp_headers = {{ Authorization = \"Bearer {Jeton}\" }}\n",
            ClientsIa.Codex(null, Mcp, Jeton));
    }

    [Fact]
    public void Fusionner_garde_les_autres_serveurs()
    {
        // The existing text has a line comment and a trailing comma, so the merge reads relaxed
        // JSON. The other server and the top-level theme survive, and the old elleza url is
        // replaced with the key order still autre then elleza. Branche then recognizes the merged
        // result.
        var contenu = ClientsIa.Cursor("""
            // à la main
            {"mcpServers":{"autre":{"url":"https://a/"},"elleza":{"url":"ancienne"}},"theme":"x",}
            """, Mcp, Jeton);
        var racine = JsonNode.Parse(contenu)!;
        Assert.Equal(["autre", "elleza"], racine["mcpServers"]!.AsObject().Select(p => p.Key));
        Assert.Equal(Mcp.AbsoluteUri, (string?)racine["mcpServers"]!["elleza"]!["url"]);
        Assert.Equal("x", (string?)racine["theme"]);
        Assert.True(ClientsIa.Branche(contenu, Mcp));
    }

    /// <summary>
    /// The merge throws rather than overwrite when the root is an array, the text is not JSON, or
    /// the root key holds something other than an object.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("pas du json")]
    [InlineData("""{"servers":3}""")]
    public void Fusionner_refuse_ce_qui_n_est_pas_un_objet(string existant)
    {
        Assert.ThrowsAny<Exception>(() => ClientsIa.VsCode(existant, Mcp, Jeton));
    }

    [Fact]
    public void Codex_remplace_sa_table_sans_grandir()
    {
        // The old elleza table and its env sub-table are removed, CRLF becomes LF, and the new
        // table goes after the remaining ones. Feeding the output back in gives identical text, so
        // repeated runs never grow the file.
        var existant = "model = \"x\"\r\n\r\n[mcp_servers.elleza]\nurl = \"ancienne\"\n\n[mcp_servers.elleza.env]\nA = \"1\"\n\n[mcp_servers.autre]\nurl = \"b\"\n\n";
        var une = ClientsIa.Codex(existant, Mcp, Jeton);
        Assert.DoesNotContain("ancienne", une);
        Assert.DoesNotContain("elleza.env", une);
        Assert.StartsWith("model = \"x\"\n\n[mcp_servers.autre]\nurl = \"b\"\n\n[mcp_servers.elleza]\n", une);
        Assert.Equal(une, ClientsIa.Codex(une, Mcp, Jeton));
    }

    /// <summary>
    /// The accepted form is ck_ followed by 43 characters, where minus and underscore are allowed.
    /// One character fewer, a trailing newline, another prefix or null are all refused.
    /// </summary>
    [Theory]
    [InlineData("ck_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", true)]
    [InlineData("ck_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa-_", true)]
    [InlineData("ck_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    [InlineData("ck_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\n", false)]
    [InlineData("cpl_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    [InlineData(null, false)]
    public void JetonValide(string? jeton, bool valide) => Assert.Equal(valide, ClientsIa.JetonValide(jeton));

    /// <summary>
    /// An MCP address is admitted on the program's own domain or on exactly the server's scheme,
    /// host and port. It must also have the path /mcp, no query and no user info. Another loopback
    /// port or an unrelated host is refused.
    /// </summary>
    [Theory]
    [InlineData("https://ecole.elleza.si/mcp", "http://127.0.0.1:5000/", true)]
    [InlineData("http://127.0.0.1:5000/mcp", "http://127.0.0.1:5000/", true)]
    [InlineData("http://127.0.0.1:5001/mcp", "http://127.0.0.1:5000/", false)]
    [InlineData("https://ecole.elleza.si/mcp?x=1", "http://127.0.0.1:5000/", false)]
    [InlineData("https://ecole.elleza.si/autre", "http://127.0.0.1:5000/", false)]
    [InlineData("https://moi@ecole.elleza.si/mcp", "http://127.0.0.1:5000/", false)]
    [InlineData("https://exemple.org/mcp", "http://127.0.0.1:5000/", false)]
    public void AdresseAdmise(string mcp, string serveur, bool admise) =>
        Assert.Equal(admise, ClientsIa.AdresseAdmise(new Uri(mcp), new Uri(serveur)));
}
