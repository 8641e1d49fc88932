namespace Elleza.Core.Coque;

/// <summary>
/// Logique de navigation de la coque : ce qui s'ouvre dans l'application et ce qui s'ouvre dans le navigateur, ce qu'on sait
/// refuser, et où l'on commence.
///
/// On décide à partir de l'adresse telle qu'elle vient du site. `about:` et `data:` restent dans l'application.
/// </summary>
public static class Navigation
{
    /// <summary>L'hôte public du service, celui de <see cref="EstEspace"/>.</summary>
    public const string Domaine = "elleza.si";

    /// <summary>Où l'on va quand l'utilisateur n'a pas demandé autre chose : la liste des espaces d'un compte.</summary>
    public static readonly Uri Recherche = new("https://compte.elleza.si/espace");

    /// <summary>Ce qui habite le domaine mais n'est pas un espace numérique : le domaine nu, `www` et `compte`.
    /// </summary>
    private static readonly HashSet<string> HorsEspaces =
        new(StringComparer.OrdinalIgnoreCase) { Domaine, "www." + Domaine, "compte." + Domaine };

    /// <summary>Vrai pour `about:` et `data:`, pour ce qui a la même origine que le serveur, et pour le domaine public en https.
    /// Tout le reste n'est pas ouvert dans l'application.</summary>
    public static bool DansLAppli(Uri adresse, Uri serveur)
    {
        // Schemes are compared exactly as Uri reports them, which is lowercase.
        if (adresse.Scheme is "about" or "data") return true;
        // The server may be a local one on any port or scheme, which the public-domain rule below
        // would refuse.
        if (MemeOrigine(adresse, serveur)) return true;
        return DeElleza(adresse);
    }

    /// <summary>Vrai pour le domaine public ou l'un de ses sous-domaines, en https sur le port par défaut.</summary>
    public static bool DeElleza(Uri adresse)
    {
        if (adresse.Scheme != Uri.UriSchemeHttps) return false;
        if (!adresse.IsDefaultPort) return false;
        // The dot before the domain stops "evilelleza.si" from passing as a subdomain.
        return string.Equals(adresse.Host, Domaine, StringComparison.OrdinalIgnoreCase)
            || adresse.Host.EndsWith("." + Domaine, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Vrai pour deux adresses de même provenance.</summary>
    public static bool MemeOrigine(Uri a, Uri b)
    {
        return string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
            && a.Port == b.Port;
    }

    /// <summary>Vrai si l'adresse est celle d'un espace numérique : un sous-domaine à une seule étiquette du domaine public,
    /// en https, hors des hôtes de <see cref="HorsEspaces"/>.</summary>
    public static bool EstEspace(Uri adresse)
    {
        // The excluded hosts, the bare domain, www and compte, are never an espace.
        if (!DeElleza(adresse) || HorsEspaces.Contains(adresse.Host))
            return false;
        // Strip ".elleza.si" from the end: "ecole.elleza.si" leaves "ecole", "a.b.elleza.si"
        // leaves "a.b", which is refused.
        var nom = adresse.Host[..^(Domaine.Length + 1)];
        return nom.Length > 0 && !nom.Contains('.');
    }

    /// <summary>L'origine `scheme://hôte[:port]` de l'adresse, sans chemin ni requête.</summary>
    public static Uri Origine(Uri adresse) => new(adresse.GetLeftPart(UriPartial.Authority));

    /// <summary>Vrai si l'adresse peut être transmise au poste pour être ouverte au dehors : seulement `http:`, `https:`,
    /// `mailto:` et `tel:`.</summary>
    public static bool OuvrableAuDehors(Uri adresse) =>
        adresse.IsAbsoluteUri && adresse.Scheme is "http" or "https" or "mailto" or "tel";

    /// <summary>L'origine par laquelle la coque commence.</summary>
    /// <param name="force">Une adresse imposée, par exemple pour les essais ; retenue seulement si elle est absolue et en http
    /// ou https.</param>
    /// <param name="retenu">L'adresse gardée d'une session précédente ; retenue seulement si c'est un espace ou un hôte de
    /// bouclage.</param>
    public static Uri Depart(string? force, string retenu)
    {
        // A forced address wins over the remembered one, and only its origin is kept, so the path
        // and query are dropped.
        if (Uri.TryCreate(force, UriKind.Absolute, out var posee) &&
            posee.Scheme is "http" or "https")
            return new Uri(Origine(posee), "/");
        // A remembered address that is neither an espace nor loopback is ignored, and the
        // account's espace list is used instead.
        if (Uri.TryCreate(retenu, UriKind.Absolute, out var garde) &&
            (EstEspace(garde) || garde.IsLoopback))
            return new Uri(Origine(garde), "/");
        return Recherche;
    }

    /// <summary>L'adresse de l'assistant, sur l'origine du serveur donné.
    /// </summary>
    public static Uri Assistant(Uri serveur) =>
        new(Origine(serveur), "/?fenetre=assistant#/assistant");
}
