namespace Elleza.Core.Services;

/// <summary>
/// La session d'un serveur, là où l'écrire ne dépend pas du système.
/// </summary>
public interface ISessionCoffre
{
    /// <summary>La nature écrite au fichier : où la session est entreposée.</summary>
    string Nature { get; }
    /// <summary>
    /// Returns null when nothing is stored for this server.
    /// </summary>
    string? Lire(string serveur);
    void Ecrire(string serveur, string session);
    void Effacer(string serveur);
}
