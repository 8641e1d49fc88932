using System.Text.Json;

namespace Elleza.Core.Coque;

/// <summary>
/// Les messages que l'application envoie à une page ouverte en fenêtre.
///
/// Sérialiser plutôt que de les composer en chaînes : une chaîne interpolée y périrait au premier
/// guillemet venu dans l'écran, une tâche ou une adresse.
/// </summary>
public static class MessageFenetre
{
    /// <summary>
    /// Web defaults give camelCase names, so the anonymous members serialize as written.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Without text the action is a bare string, {"action":"x"}; with text it becomes
    /// {"action":{"nom":"x","texte":"…"}}, so the page must accept both shapes.
    /// </summary>
    public static string Action(string action, string? texte = null) => JsonSerializer.Serialize(new
    {
        type = "action",
        action = texte is null ? (object)action : new { nom = action, texte },
    }, Options);

    /// <summary>Montrer à une fenêtre déjà ouverte une adresse et une tâche.</summary>
    public static string Montrer(string adresse, string tache) => JsonSerializer.Serialize(new
    {
        type = "montrer",
        action = new { adresse, tache },
    }, Options);

    /// <summary>
    /// The screen text goes out as given; length is not capped on this side.
    /// </summary>
    public static string Ecran(string texte) => JsonSerializer.Serialize(new
    {
        type = "ecran",
        texte,
    }, Options);

    /// <summary>
    /// Quotes and control characters in the url are escaped by the serializer.
    /// </summary>
    public static string Url(string url) => JsonSerializer.Serialize(new
    {
        type = "url",
        url,
    }, Options);

    /// <summary>La réponse de l'application à une demande de la page, par son identifiant.</summary>
    public static string Reponse(int id, object? valeur) => JsonSerializer.Serialize(new
    {
        type = "reponse",
        id,
        valeur,
    }, Options);
}
