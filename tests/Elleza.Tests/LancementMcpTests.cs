/*
 * Runs the built program in its mcp mode as a child process and speaks JSON-RPC to it line by line
 * over standard input and output. It runs against the stub server, which checks the bearer token
 * and the negotiated protocol version. Processus starts both processes.
 */
using System.Text.Json.Nodes;

namespace Elleza.Tests;

public class LancementMcpTests
{
    [Fact]
    public async Task Elleza_mcp_relaie_a_l_espace_avec_la_version_negociee()
    {
        // The stub and the bridge get the same token, and the bridge gets the stub's /mcp address
        // through its environment.
        var (espace, adresse) = await Processus.EspaceAsync("ck_essai");
        using var _ = espace;
        using var pont = Processus.Lancer("Elleza.dll", "mcp",
            ("ELLEZA_URL", new Uri(adresse, "/mcp").AbsoluteUri), ("ELLEZA_MCP_JETON", "ck_essai"));
        try
        {
            // The version the client asks for in initialize must come back unchanged in the
            // result.
            await pont.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""");
            var init = JsonNode.Parse((await pont.StandardOutput.ReadLineAsync())!)!;
            Assert.Equal("2025-03-26", (string?)init["result"]!["protocolVersion"]);

            // Le bouche-trou refuse un appel qui ne porte pas la version négociée.
            await pont.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"echo","arguments":{"texte":"bonjour"}}}""");
            var appel = JsonNode.Parse((await pont.StandardOutput.ReadLineAsync())!)!;
            Assert.Equal("bonjour", (string?)appel["result"]!["content"]![0]!["text"]);

            // Closing standard input must make the bridge exit with code 0 within 30 seconds. The
            // finally block kills whichever process is still running.
            pont.StandardInput.Close();
            await pont.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, pont.ExitCode);
        }
        finally
        {
            if (!pont.HasExited) pont.Kill();
            espace.Kill();
        }
    }

    [Fact]
    public async Task Elleza_mcp_sans_jeton_dit_ce_qui_manque()
    {
        // With the token variable given as null, the bridge must name ELLEZA_MCP_JETON as missing
        // on standard error.
        using var pont = Processus.Lancer("Elleza.dll", "mcp", ("ELLEZA_URL", "http://127.0.0.1:9/mcp"), ("ELLEZA_MCP_JETON", null));
        pont.StandardInput.Close();
        Assert.Contains("ELLEZA_MCP_JETON manquant", await pont.StandardError.ReadToEndAsync());
        await pont.WaitForExitAsync();
    }
}
