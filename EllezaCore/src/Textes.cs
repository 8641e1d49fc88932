using System.Globalization;
using System.Xml.Linq;

namespace Elleza.Core;

/// <summary>
/// Les mots affichés à l'utilisateur, en un seul endroit.
///
/// Celui qui affiche branche d'abord un fournisseur (Brancher) ; faute de quoi on retombe sur la clé
/// entre crochets — un oubli se voit tout de suite.
/// </summary>
public static class Textes
{
    /// <summary>
    /// Format and the Cle_1/Cle_n choice always use French rules, whatever the machine's culture
    /// is.
    /// </summary>
    public static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Until Brancher is called, every lookup returns null, so each text shows as "[cle]".
    /// </summary>
    private static Func<string, string?> _fournisseur = _ => null;

    public static void Brancher(Func<string, string?> fournisseur) => _fournisseur = fournisseur;

    public static string T(string cle)
    {
        string? v = null;
        try { v = _fournisseur(cle); }
        catch { } // un fournisseur en panne laisse voir la clé
        // An empty value counts as missing, so "Titre" with no text comes out as "[Titre]".
        return string.IsNullOrEmpty(v) ? $"[{cle}]" : v;
    }

    /// <summary>
    /// Placeholders are filled into the fallback too, so a missing key still displays its bracketed
    /// name.
    /// </summary>
    public static string T(string cle, params object[] valeurs) => string.Format(Culture, T(cle), valeurs);

    /// <summary>Sur le nombre, par couple Cle_1 / Cle_n (jours, notes, rappels…).</summary>
    public static string N(string cle, long n, params object[] autres) =>
        T(n == 1 ? cle + "_1" : cle + "_n", new object[] { n }.Concat(autres).ToArray());

    /// <summary>
    /// Lit un fichier .resw (nom → valeur).
    /// </summary>
    public static Dictionary<string, string> LireResw(string chemin) =>
        XDocument.Load(chemin).Root!.Elements("data")
            .Where(d => d.Attribute("name") != null)
            .ToDictionary(d => d.Attribute("name")!.Value, d => d.Element("value")?.Value ?? "");
}
