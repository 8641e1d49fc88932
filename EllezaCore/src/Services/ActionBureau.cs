using Elleza.Core.Coque;

namespace Elleza.Core.Services;

/// <summary>
/// Ce qui a été demandé au bureau, à son ouverture : un lien elleza:, un verbe en ligne
/// de commande (--ecrire) ou un texte libre (dire) — un seul vocabulaire.
/// </summary>
public sealed record ActionBureau(string Nom, string? Texte = null)
{
    public static readonly string[] Actions = ["appel", "ecrire", "nouvelle"];
    private static readonly string[] Retours = ["connexion", "securite"];

    /// <summary>Ce que la demande doit produire.</summary>
    public EffetBureau Effet => Nom switch
    {
        "ouvrir" => EffetBureau.Montrer,
        "nouvelle" => EffetBureau.NouvelleTache,
        "ecrire" or "appel" or "dire" => EffetBureau.Assistant,
        "securite" or "connexion" => EffetBureau.Retour,
        _ => EffetBureau.Rien,
    };

    /// <summary>Lit la ligne de commande ; null si rien n'a été demandé.</summary>
    public static ActionBureau? Lire(IEnumerable<string?> arguments)
    {
        var args = arguments.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a!).ToList();

        // --cache n'est pas une action : il ne compte que si rien d'autre n'est demandé.
        var cache = args.Any(a => a.Equals("--cache", StringComparison.OrdinalIgnoreCase));
        // Any other "--" switch, including --cache, is dropped here; only verbs listed in Actions
        // survive with their dashes.
        var visibles = args.Where(a =>
            !a.StartsWith("--", StringComparison.Ordinal)
            || Actions.Any(x => a.Equals("--" + x, StringComparison.OrdinalIgnoreCase))).ToList();

        // Le premier lien elleza: gagne.
        foreach (var argument in visibles)
        {
            // A link found anywhere wins over verbs or free text, even ones placed earlier on the
            // line.
            var lien = Lien(argument);
            if (lien is not null) return lien;
        }

        // Ce qui reste : un verbe (--ecrire, ecrire…) ou un paramètre libre.
        var mots = visibles.Where(a => !a.StartsWith("elleza:", StringComparison.OrdinalIgnoreCase)).ToList();
        // A line with only --cache yields the "cache" action; an empty line yields null.
        if (mots.Count == 0) return cache ? new ActionBureau("cache") : null;

        // Both "--ecrire" and "ecrire" give the verb "ecrire".
        var verbe = mots[0].TrimStart('-').ToLowerInvariant();
        // A verb counts only when it stands alone; "ecrire bonjour" becomes free text for "dire".
        if (mots.Count == 1 && Actions.Contains(verbe)) return new ActionBureau(verbe);

        var texte = string.Join(' ', mots).Trim();
        // Free text is cut to ApiLocale.TexteMax characters, the length /dire accepts for the same
        // "dire" action.
        if (texte.Length > ApiLocale.TexteMax) texte = texte[..ApiLocale.TexteMax];
        return texte.Length == 0 ? null : new ActionBureau("dire", texte);
    }

    /// <summary>Un lien elleza: pris tel quel ; null s'il n'en est pas un.</summary>
    public static ActionBureau? Lien(string adresse)
    {
        if (!adresse.StartsWith("elleza:", StringComparison.OrdinalIgnoreCase)) return null;

        var apres = adresse["elleza:".Length..].TrimStart('/');
        var verbe = new string(apres.TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant();
        // connexion et securite sont des retours : ils gardent l'adresse entière.
        if (Retours.Contains(verbe)) return new ActionBureau(verbe, adresse.Trim());

        // An unknown or empty verb still opens the window instead of being ignored.
        return new ActionBureau(Actions.Contains(verbe) ? verbe : "ouvrir");
    }
}
