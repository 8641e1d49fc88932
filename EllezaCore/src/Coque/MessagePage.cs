using System.Text.Json;
using System.Text.Json.Nodes;
using Client = Elleza.Core.Assistants.ClientsIa.Client;

namespace Elleza.Core.Coque;

/// <summary>
/// Les messages que la page envoie à l'application (le sens contraire de MessageFenetre.cs, qui
/// dit à la page quoi faire). Chaque message est un objet JSON dont « type » dit ce qu'il est.
///
/// Un message d'un type inconnu ne donne rien (comme une action inconnue côté MessageFenetre.Action) ;
/// le message qui ne se lit pas non plus.
/// </summary>
public abstract record MessagePage
{
    /// <summary>Longueur tenue du texte d'écran et des adresses reçus de la page.</summary>
    public const int LongueurEcran = 300;

    /// <summary>Lit ce que la page a envoyé, ou null si ce message ne dit rien.</summary>
    public static MessagePage? Lire(string json)
    {
        // An empty or null string never reaches the parser, which would throw on it.
        if (string.IsNullOrEmpty(json)) return null;
        JsonObject? o;
        // Only a JSON object is a message; an array, number or string parses but gives null here.
        try { o = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
        // Covers a valid literal null as well as a non-object root.
        if (o is null) return null;
        // A missing or non-string "type" gives null, which falls to the default arm and yields no
        // message.
        return Chaine(o, "type") switch
        {
            "pret" => new Pret(),
            "principale" => new Principale(),
            "reessayer" => new Reessayer(),
            "montrer" => LireMontrer(o),
            // L'écran que la page regarde, tenu à LongueurEcran.
            "ecran" => new Ecran(Couper(Chaine(o, "texte") ?? "", LongueurEcran)),
            // Une adresse absolue à ouvrir au dehors, si Navigation le permet.
            "ouvrir" => Chaine(o, "adresse") is string a && Uri.TryCreate(a, UriKind.Absolute, out var u)
                && Navigation.OuvrableAuDehors(u) ? new Ouvrir(u) : null,
            // L'utilisateur qui change de thème.
            "theme" => (o["clair"] as JsonValue) is JsonValue clair && clair.TryGetValue<bool>(out var v)
                ? new Theme(v) : null,
            // L'assistant en cours, avec son adresse quand elle se lit.
            "assistants" => LireId(o) is int id
                ? new Assistants(id, Uri.TryCreate(Chaine(o, "adresse"), UriKind.Absolute, out var u) ? u : null) : null,
            "brancher" => LireBrancher(o),
            _ => null,
        };
    }

    // L'identifiant d'un assistant est un entier ; plus petit que 1 n'en est pas un.
    private static int? LireId(JsonObject o) =>
        (o["id"] as JsonValue) is JsonValue v && v.TryGetValue<int>(out var id) && id > 0 ? id : null;

    // Brancher un client IA : l'identifiant, le client, une adresse absolue et un jeton valide sont tous exigés.
    private static MessagePage? LireBrancher(JsonObject o)
    {
        // The client name is checked before the address and token, so an unknown client ends the
        // read early.
        if (LireId(o) is not int id || Elleza.Core.Assistants.ClientsIa.Lire(Chaine(o, "client")) is not { } client)
            return null;
        // Every field must pass: a relative address, a missing token or one JetonValide rejects
        // drops the whole message.
        return Uri.TryCreate(Chaine(o, "adresse"), UriKind.Absolute, out var u) is false ? null
            : Chaine(o, "jeton") is not string jeton || !Elleza.Core.Assistants.ClientsIa.JetonValide(jeton) ? null
            : new Brancher(id, client, u, jeton);
    }

    // Montrer : l'adresse n'est gardée que si c'est un fragment « #/… », tenue à LongueurEcran ;
    // la tâche est tenue à 40 caractères ; rien ne ressort si l'une et l'autre manquent.
    private static Montrer? LireMontrer(JsonObject o)
    {
        var adresse = Chaine(o, "adresse");
        var tache = Chaine(o, "tache");
        // Ordinal comparison so "#/" matches byte for byte whatever the current culture.
        adresse = adresse is not null && adresse.StartsWith("#/", StringComparison.Ordinal)
            ? Couper(adresse, LongueurEcran) : null;
        // An empty task counts as absent, so {"tache":""} with no fragment returns null.
        tache = string.IsNullOrEmpty(tache) ? null : Couper(tache, 40);
        return adresse is null && tache is null ? null : new Montrer(adresse, tache);
    }

    /// <summary>
    /// A value of another JSON kind (number, bool, object) reads as null rather than throwing.
    /// </summary>
    private static string? Chaine(JsonObject o, string cle) =>
        (o[cle] as JsonValue) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Cuts by UTF-16 units: a 301-unit text keeps its first 300, and may split a surrogate pair at
    /// the edge.
    /// </summary>
    private static string Couper(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>La page est prête.</summary>
    public sealed record Pret : MessagePage;

    /// <summary>Montrer une adresse (fragment) et/ou une tâche.</summary>
    public sealed record Montrer(string? Adresse, string? Tache) : MessagePage;

    /// <summary>Le texte de l'écran tel que la page le voit.</summary>
    public sealed record Ecran(string Texte) : MessagePage;

    /// <summary>Revenir à l'écran principal.</summary>
    public sealed record Principale : MessagePage;

    /// <summary>Ouvrir cette adresse au dehors de la coque.</summary>
    public sealed record Ouvrir(Uri Adresse) : MessagePage;

    /// <summary>L'utilisateur a changé de thème.</summary>
    public sealed record Theme(bool Clair) : MessagePage;

    /// <summary>L'utilisateur demande de réessayer.</summary>
    public sealed record Reessayer : MessagePage;

    /// <summary>L'assistant en cours, avec son adresse s'il en a une.</summary>
    public sealed record Assistants(int Id, Uri? Adresse) : MessagePage;

    /// <summary>Brancher un client IA à un assistant, avec son adresse et son jeton.</summary>
    public sealed record Brancher(int Id, Client Client, Uri Adresse, string Jeton) : MessagePage;
}
