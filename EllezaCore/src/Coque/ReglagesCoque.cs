using System.Text.Json;

namespace Elleza.Core.Coque;

/// <summary>
/// Les préférences de la coque conservées entre deux démarrages, dans un fichier JSON : le serveur,
/// le thème, la place des fenêtres et l'état de la mise à jour.
/// </summary>
public sealed class ReglagesCoque
{
    /// <summary>
    /// Web defaults make reading case-insensitive, so a hand-edited file with other casing still
    /// loads.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>L'adresse du serveur.</summary>
    public string? Serveur { get; set; }

    /// <summary>Le thème clair est-il choisi ?</summary>
    public bool Clair { get; set; }

    /// <summary>L'emplacement d'une fenêtre par son nom : [x, y, largeur, hauteur].</summary>
    public Dictionary<string, int[]>? Fenetres { get; set; }

    /// <summary>Le démarrage s'est-il conclu ?</summary>
    public bool DemarrageRegle { get; set; }

    /// <summary>La version dont la mise à jour a été tentée, avec l'instant de la tentative.</summary>
    public string? MiseAJourTentee { get; set; }
    /// <summary>
    /// Kept alongside MiseAJourTentee to know when that version was last tried.
    /// </summary>
    public DateTimeOffset? MiseAJourQuand { get; set; }

    public static ReglagesCoque Charger(string chemin)
    {
        try
        {
            // A file holding the literal null deserializes to null and also falls back to
            // defaults.
            if (File.Exists(chemin) &&
                JsonSerializer.Deserialize<ReglagesCoque>(File.ReadAllText(chemin), Options) is { } r) return r;
        }
        catch (Exception) { /* illisible : on part des défauts */ }
        // Any read or parse failure gives defaults instead of stopping startup.
        return new ReglagesCoque();
    }

    public void Enregistrer(string chemin)
    {
        // Assumes the path has a directory part; a bare file name makes GetDirectoryName return
        // empty and CreateDirectory throw.
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        var tmp = chemin + ".tmp";
        // Writes beside the target first so a crash mid-write leaves the previous file whole.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        // Overwrite is needed since the target usually exists; the move replaces it in one step.
        File.Move(tmp, chemin, true);
    }

    /// <summary>
    /// Only a four-item entry with positive width and height is a place; [0,0,0,0] or a short array
    /// gives null.
    /// </summary>
    public (int X, int Y, int Largeur, int Hauteur)? Place(string nom) =>
        Fenetres is not null && Fenetres.TryGetValue(nom, out var f) && f is { Length: 4 } && f[2] > 0 && f[3] > 0
            ? (f[0], f[1], f[2], f[3]) : null;

    /// <summary>
    /// Creates the dictionary on first use; a later call for the same name replaces its place.
    /// </summary>
    public void Garder(string nom, int x, int y, int largeur, int hauteur) =>
        (Fenetres ??= [])[nom] = [x, y, largeur, hauteur];
}
