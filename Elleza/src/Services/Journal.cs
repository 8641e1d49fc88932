namespace Elleza.Services;

/// <summary>
/// Le journal de la coque : des lignes datées ajoutées à un fichier du dossier des données. Jamais
/// sur la sortie standard, que le mode MCP tient ; jamais d'exception.
/// </summary>
public static class Journal
{
    private static readonly object Verrou = new();

    /// <summary>Le détail, seulement quand ELLEZA_DEBOGAGE est posé.</summary>
    public static void Trace(string message)
    {
        if (Environment.GetEnvironmentVariable("ELLEZA_DEBOGAGE") is { Length: > 0 }) Ecrire(message);
    }

    public static void Ecrire(string message, Exception e) => Ecrire($"{message} : {e}");

    public static void Ecrire(string message)
    {
        try
        {
            lock (Verrou)
            {
                Directory.CreateDirectory(Chemins.Dossier);
                File.AppendAllText(Path.Combine(Chemins.Dossier, "journal.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { } // un journal en panne ne doit rien arrêter
    }
}
