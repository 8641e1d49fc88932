namespace Elleza.Core.Services;

/// <summary>
/// Un coffre de sessions en mémoire : rien ne survit à la fermeture.
/// </summary>
public sealed class CoffreMemoire : ISessionCoffre
{
    /// <summary>
    /// The dictionary has no lock, so the caller must keep all access on one thread.
    /// </summary>
    private readonly Dictionary<string, string> _sessions = new();

    public string Nature => "memoire";
    public string? Lire(string serveur) => _sessions.TryGetValue(serveur, out var s) ? s : null;
    /// <summary>
    /// Writing again for the same server replaces the earlier session.
    /// </summary>
    public void Ecrire(string serveur, string session) => _sessions[serveur] = session;
    public void Effacer(string serveur) => _sessions.Remove(serveur);
}
