/*
 * Covers DeclarationsIa, which places each client's settings file under either a profile root or a
 * roaming root and fills it through ClientsIa. Each test class instance gets a fresh folder under
 * the temp directory. Declarations builds a new DeclarationsIa at every use, so only the files on
 * disk carry state from one call to the next.
 */
using Elleza.Services;
using Client = Elleza.Core.Assistants.ClientsIa.Client;

namespace Elleza.Tests;

public class DeclarationsIaTests
{
    private static readonly Uri Adresse = new("https://ecole.elleza.si/mcp");
    private static readonly string Jeton = "ck_" + new string('c', 43);
    private readonly string _racine = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    private DeclarationsIa Declarations => new(Path.Combine(_racine, "profil"), Path.Combine(_racine, "itinerance"));

    [Theory]
    [InlineData(Client.Cursor, "profil/.cursor/mcp.json")]
    [InlineData(Client.VsCode, "itinerance/Code/User/mcp.json")]
    [InlineData(Client.Codex, "profil/.codex/config.toml")]
    [InlineData(Client.ClaudeDesktop, "itinerance/Claude/claude_desktop_config.json")]
    public async Task Brancher_ecrit_le_fichier_du_client_une_fois(Client client, string fichier)
    {
        // Nothing is connected before the first write. After two writes the address appears
        // exactly once in the file, and the path matches what Fichier reports.
        Assert.False(Declarations.Branche(client, Adresse));
        await Declarations.BrancherAsync(client, Adresse, Jeton);
        await Declarations.BrancherAsync(client, Adresse, Jeton);

        var chemin = Path.Combine(_racine, fichier.Replace('/', Path.DirectorySeparatorChar));
        Assert.Equal(chemin, Declarations.Fichier(client));
        Assert.True(Declarations.Branche(client, Adresse));
        var contenu = File.ReadAllText(chemin);
        Assert.Equal(contenu.IndexOf(Adresse.AbsoluteUri), contenu.LastIndexOf(Adresse.AbsoluteUri));
    }

    [Fact]
    public async Task Un_fichier_refuse_reste_tel_quel()
    {
        // A file whose root is an array makes BrancherAsync throw FormatException and leaves the
        // file's text unchanged.
        var chemin = Declarations.Fichier(Client.Cursor);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllText(chemin, "[\"à la main\"]");
        await Assert.ThrowsAsync<FormatException>(() => Declarations.BrancherAsync(Client.Cursor, Adresse, Jeton));
        Assert.Equal("[\"à la main\"]", File.ReadAllText(chemin));
    }
}
