using System.Diagnostics;
using Elleza.Core.Assistants;
using Client = Elleza.Core.Assistants.ClientsIa.Client;

namespace Elleza.Services;

/// <summary>
/// Où chaque client IA garde sa déclaration sous Windows, et son branchement à l'adresse MCP d'un
/// assistant : ce que ClientsIa écrit, posé dans le fichier du client.
/// </summary>
public sealed class DeclarationsIa
{
    private readonly string _profil;
    private readonly string _itinerance;

    /// <param name="profil">Le dossier de l'utilisateur.</param>
    /// <param name="itinerance">Ses données d'application itinérantes.</param>
    public DeclarationsIa(string profil, string itinerance)
    {
        _profil = profil;
        _itinerance = itinerance;
    }

    /// <summary>Les dossiers de l'utilisateur de ce poste.</summary>
    public static DeclarationsIa Poste { get; } = new(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

    /// <summary>Le fichier où le client garde sa déclaration.</summary>
    public string Fichier(Client client) => client switch
    {
        Client.ClaudeDesktop => Path.Combine(_itinerance, "Claude", "claude_desktop_config.json"),
        Client.VsCode => Path.Combine(_itinerance, "Code", "User", "mcp.json"),
        Client.Cursor => Path.Combine(_profil, ".cursor", "mcp.json"),
        Client.Codex => Path.Combine(_profil, ".codex", "config.toml"),
        _ => Path.Combine(_profil, ".claude.json"),
    };

    /// <summary>Le contenu du fichier ; null s'il est absent.</summary>
    private static string? Lire(string fichier) => File.Exists(fichier) ? File.ReadAllText(fichier) : null;

    /// <summary>La déclaration du client nomme-t-elle déjà l'adresse ?</summary>
    public bool Branche(Client client, Uri adresse) => ClientsIa.Branche(Lire(Fichier(client)), adresse);

    /// <summary>
    /// Branche le client à l'adresse. Un fichier que ClientsIa refuse reste tel quel : FormatException.
    /// </summary>
    public async Task BrancherAsync(Client client, Uri adresse, string jeton)
    {
        if (client == Client.ClaudeCode)
        {
            // Claude Code tient sa déclaration par sa propre ligne de commande.
            var info = new ProcessStartInfo("claude") { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "mcp", "add-json", "--scope", "user", ClientsIa.NomServeur, ClientsIa.ClaudeCode(adresse, jeton) })
                info.ArgumentList.Add(a);
            using var claude = Process.Start(info)!;
            var erreur = claude.StandardError.ReadToEndAsync();
            await claude.StandardOutput.ReadToEndAsync();
            await claude.WaitForExitAsync();
            if (claude.ExitCode != 0) throw new InvalidOperationException("claude mcp add-json : " + (await erreur).Trim());
            return;
        }

        var fichier = Fichier(client);
        var existant = Lire(fichier);
        var contenu = client switch
        {
            Client.ClaudeDesktop => ClientsIa.ClaudeDesktop(existant, Environment.ProcessPath!, adresse, jeton),
            Client.Cursor => ClientsIa.Cursor(existant, adresse, jeton),
            Client.VsCode => ClientsIa.VsCode(existant, adresse, jeton),
            _ => ClientsIa.Codex(existant, adresse, jeton),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        await File.WriteAllTextAsync(fichier, contenu);
    }
}
