using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Elleza.Core.Coque;

/// <summary>
/// Mise à jour silencieuse de la coque Windows : lecture de la publication du serveur et vérification de l'installateur téléchargé.
///
/// Ce fichier lit le texte que le serveur publie pour savoir s'il existe une version plus récente et où la trouver, en se
/// méfiant d'un texte reçu d'internet, puis il vérifie que le fichier téléchargé est bien celui qui est annoncé, par sa
/// taille et son empreinte. Aucun lien vers l'interface graphique : c'est de la logique pure, sans fenêtre ni réseau.
///
/// Le format attendu est du JSON comme
/// <c>{"version":"1.3.0","installateur":"elleza-setup-1.3.0.exe","sha256":"…","taille":61000000}</c>.
/// </summary>
public static class MiseAJour
{
    /// <summary>L'adresse qu'on interroge, écrite en dur dans le code.</summary>
    public static Uri Source { get; } = new("https://elleza.si/telechargements/windows.json");

    /// <summary>Après un essai raté pour une version donnée, on attend ce délai avant de la retenter.</summary>
    public static TimeSpan AttenteApresEchec { get; } = TimeSpan.FromHours(24);

    /// <summary>La plus petite taille annoncée qu'on accepte : en deçà, cela ne peut pas être l'installateur.</summary>
    public const long TailleMin = 1_000_000;

    /// <summary>Et pas plus de 400 Mo.</summary>
    public const long TailleMax = 400_000_000;

    /// <summary>
    /// Mise à jour annoncée. L'installateur est une adresse absolue, sans information de connexion.
    /// </summary>
    public sealed record Publication(Version Version, Uri Installateur, string Empreinte, long Taille);

    /// <summary>Comment relancer Elleza une fois l'installateur passé.</summary>
    public enum Relance
    {
        /// <summary>Ne pas relancer.</summary>
        Aucune,
        /// <summary>En arrière-plan, fenêtre cachée.</summary>
        Cachee,
        /// <summary>Avec sa fenêtre.</summary>
        Fenetre,
    }

    /// <summary>
    /// Lit la publication telle que le serveur l'envoie, sous conditions : du JSON objet, pas plus de 16 000 caractères, chaque
    /// champ attendu de son type, version qui se laisse lire comme une version, empreinte de 64 caractères hexadécimaux,
    /// installateur résolu contre l'adresse de la source et admis par <see cref="AdresseAdmise"/>, taille entre 1 Mo et 400 Mo.
    /// Ne dit rien en revanche de ce qu'il faut faire : c'est l'affaire de <see cref="PlusRecente"/> et de <see cref="ATenter"/>.
    /// Tout ce qui ne rentre pas dans le format donne <c>null</c>.
    /// </summary>
    public static Publication? Lire(string json, Uri source)
    {
        // The length cap is checked before parsing, so an oversized body never reaches the JSON
        // parser; empty or blank text yields null as well.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 16_000) return null;
        try
        {
            // The document is disposed at the end of the block; everything kept in the result is
            // copied out as strings, Version, Uri and long before then.
            using var document = JsonDocument.Parse(json);
            var racine = document.RootElement;
            if (racine.ValueKind != JsonValueKind.Object) return null;

            // A missing field, a non-string value, an empty string or one over 2048 characters all
            // come back null from Chaine and reject the whole notice.
            var version = Normaliser(Chaine(racine, "version"));
            var installateur = Chaine(racine, "installateur");
            // The checksum is lowercased here so that Conforme can compare it byte for byte with
            // the lowercase hex it computes.
            var empreinte = Chaine(racine, "sha256")?.Trim().ToLowerInvariant();
            if (version is null || installateur is null || empreinte is null) return null;
            // Exactly 64 hex digits, the length of a SHA-256 digest written in hex; anything else
            // is refused rather than truncated.
            if (empreinte.Length != 64 || !empreinte.All(Uri.IsHexDigit)) return null;
            // Le champ taille est un entier : pas un texte, pas un nombre décimal.
            if (!racine.TryGetProperty("taille", out var bruteTaille)
                || bruteTaille.ValueKind != JsonValueKind.Number
                || !bruteTaille.TryGetInt64(out var taille)) return null;
            // Both bounds are inclusive: 1 000 000 and 400 000 000 are accepted, 999 999 is not.
            if (taille is < TailleMin or > TailleMax) return null;

            // Relatif ou absolu, mais seulement vers le domaine public en https, ou en bouclage vers le même serveur que la source.
            if (!Uri.TryCreate(source, installateur, out var adresse) || !AdresseAdmise(adresse, source)) return null;

            return new Publication(version, adresse, empreinte, taille);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Vrai si l'adresse peut héberger l'installateur : le domaine public ou l'un de ses sous-domaines, en https sur le
    /// port par défaut et sans identifiant, ou un hôte de bouclage de même schéma et de même port qu'une source elle-même en
    /// bouclage.</summary>
    public static bool AdresseAdmise(Uri adresse, Uri source)
    {
        // A relative address has no host to check, and user info in the address is refused
        // outright.
        if (!adresse.IsAbsoluteUri || !string.IsNullOrEmpty(adresse.UserInfo)) return false;
        // An https address on a non-default port falls through to the loopback rule below, so it
        // is only accepted from a loopback source.
        if (adresse.Scheme == Uri.UriSchemeHttps && adresse.IsDefaultPort)
            // L'hôte nu ou un sous-domaine du domaine public : jamais le domaine d'un autre organisme.
            return adresse.Host.Equals(Navigation.Domaine, StringComparison.OrdinalIgnoreCase)
                || adresse.Host.EndsWith("." + Navigation.Domaine, StringComparison.OrdinalIgnoreCase);
        // Le reste ne peut venir que d'un serveur local identique à la source, port compris.
        return source.IsLoopback && adresse.IsLoopback
            && adresse.Scheme == source.Scheme && adresse.Port == source.Port;
    }

    /// <summary>La version ramenée à trois étages, ou <c>null</c> si le texte ne s'y laisse pas réduire. Tout ce qui suit un
    /// <c>+</c>, un <c>-</c> ou une espace est ignoré (<c>1.4.0-beta</c>, <c>1.3.0+build.7</c>), et un correctif absent
    /// devient zéro.</summary>
    public static Version? Normaliser(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte)) return null;
        var propre = texte.Trim();
        // Cut at the first separator: "1.3.0+build.7" becomes "1.3.0", " 1.4 beta" becomes "1.4".
        var fin = propre.IndexOfAny(['+', '-', ' ']);
        if (fin >= 0) propre = propre[..fin];
        // Version.TryParse needs at least major.minor, so a bare "2" is rejected.
        if (!Version.TryParse(propre, out var version) || version.Major < 0 || version.Minor < 0) return null;
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
    }

    /// <summary>Vrai si la publication annonce une version strictement plus récente que celle qui tourne : ni l'égalité ni le
    /// recul ne donnent lieu à quoi que ce soit. La version installée est ramenée à trois étages avant la comparaison.</summary>
    public static bool PlusRecente(Version installee, Publication publication) =>
        publication.Version > Normaliser(installee.ToString())!;

    /// <summary>
    /// Vrai s'il y a une mise à jour **et** qu'on n'a pas déjà tenté cette version il y a moins de
    /// <see cref="AttenteApresEchec"/>.
    /// </summary>
    public static bool ATenter(Version installee, Publication publication, string? tentee, DateTimeOffset? quand, DateTimeOffset maintenant)
    {
        if (!PlusRecente(installee, publication)) return false;
        // A different version, or no record of an attempt, is tried at once; the delay only
        // applies to the very version that was tried.
        if (tentee is null || Normaliser(tentee) != publication.Version || quand is null) return true;
        // With the 24-hour delay, an attempt at 10:00 allows a retry from 10:00 the next day, that
        // instant included.
        return maintenant - quand.Value >= AttenteApresEchec;
    }

    /// <summary>Vrai si le fichier téléchargé est bien celui qui est annoncé : la taille est vérifiée quand le flux la connaît,
    /// et l'empreinte SHA-256 du flux est comparée en temps constant à celle de la publication.</summary>
    public static bool Conforme(Stream fichier, Publication publication)
    {
        // Only a seekable stream has its length checked; otherwise the checksum alone decides.
        if (fichier.CanSeek && fichier.Length != publication.Taille) return false;
        // Hashing reads the stream from its current position to the end, so the caller has to hand
        // it over rewound.
        var empreinte = Convert.ToHexString(SHA256.HashData(fichier)).ToLowerInvariant();
        // Both sides are 64 lowercase ASCII characters, so the byte arrays have the same length
        // and the comparison does not depend on where they differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(empreinte), Encoding.ASCII.GetBytes(publication.Empreinte));
    }

    /// <summary>La ligne de commande de l'installateur : <c>/S</c> le fait tourner silencieusement, <c>/relancer</c>
    /// demande de relancer l'application derrière.</summary>
    public static string Arguments(Relance relance) => relance switch
    {
        Relance.Cachee => "/S /relancer=cache",
        Relance.Fenetre => "/S /relancer=fenetre",
        _ => "/S",
    };

    /// <summary>
    /// Only a JSON string of 1 to 2048 characters counts; a number, null or absent property all
    /// give null.
    /// </summary>
    private static string? Chaine(JsonElement objet, string nom) =>
        objet.TryGetProperty(nom, out var brut) && brut.ValueKind == JsonValueKind.String
            ? brut.GetString() is { Length: > 0 and <= 2048 } texte ? texte : null
            : null;
}
