/*
 * Keeps the desktop's settings between runs as indented JSON. Charger falls back to defaults when
 * the file is missing, null or unreadable, and gives it a fresh device name if the stored one is
 * blank. Enregistrer writes to a temporary file, then moves it over the target.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Elleza.Core.Services;

/// <summary>
/// Ce que le bureau retient d'une fois sur l'autre.
/// </summary>
public sealed class Reglages
{
    public string? Serveur { get; set; }

    public string? Identifiant { get; set; }
    public string Appareil { get; set; } = NouvelAppareil();

    public string PorteeTableau { get; set; } = "moi";

    public string? Theme { get; set; }

    public Dictionary<string, int[]>? Fenetres { get; set; }

    /// <summary>Un nom d'appareil, tiré au hasard.</summary>
    public static string NouvelAppareil() =>
        $"bureau-windows-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static Reglages Charger(string chemin)
    {
        try
        {
            if (File.Exists(chemin) && JsonSerializer.Deserialize<Reglages>(File.ReadAllText(chemin), Options) is { } r)
            {
                r.Appareil = string.IsNullOrWhiteSpace(r.Appareil) ? NouvelAppareil() : r.Appareil;
                return r;
            }
        }
        catch (Exception) { } // un fichier abîmé ne doit pas empêcher de démarrer
        return new();
    }

    public void Enregistrer(string chemin)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        // A crash while writing only damages the ".tmp" file, so the previous settings file stays
        // readable.
        var tmp = chemin + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        File.Move(tmp, chemin, overwrite: true);
    }
}
