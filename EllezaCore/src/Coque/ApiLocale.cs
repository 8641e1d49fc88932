// Surface locale — lecture des requêtes, contrôles d'en-tête et routage.
//
// Protocole HTTP local, port 47321, jeton bearer. Les contrôles d'en-tête
// ci-dessous sont la défense contre la page web hostile capable de viser un
// port local (CSRF) : pas d'Origin, hôte et port exacts, jeton exigé.
namespace Elleza.Core.Coque;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Contrôle de la surface locale : protocole, contrôles des en-têtes,
/// routage des routes, réponses. Pur, sans E/S.
/// </summary>
public static class ApiLocale
{
    /// <summary>Port par défaut de l'API locale.</summary>
    public const int PortParDefaut = 47321;

    /// <summary>Taille maximale de la tête de requête.</summary>
    public const int TeteMax = 16 * 1024;

    /// <summary>Taille maximale du corps.</summary>
    public const int CorpsMax = 1024 * 1024;

    /// <summary>Longueur maximale du texte déposé par la dictée à distance.</summary>
    public const int TexteMax = 2000;

    /// <summary>Actions du lanceur acceptées par POST /action.</summary>
    public static IReadOnlyList<string> Actions { get; } = ["ouvrir", "assistant", "appel", "nouvelle", "cacher"];

    /// <summary>Format des réponses d'erreur.</summary>
    private static readonly JsonSerializerOptions Lisible = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Requête HTTP : méthode, cible brute, en-têtes, longueur du corps.</summary>
    public sealed record Requete(
        string Methode,
        string Cible,
        IReadOnlyDictionary<string, string> Entetes,
        int Longueur)
    {
        /// <summary>Chemin de la cible, sans la chaîne de requête.</summary>
        public string Chemin => Cible.Split('?', 2)[0];
    }

    /// <summary>Lecture de la tête de requête HTTP/1.1. Null : tête à rejeter.</summary>
    public static Requete? Lire(string tete)
    {
        // Bare LF line endings are accepted as well as CRLF, so both split into the same lines.
        var lignes = tete.Replace("\r\n", "\n").Split('\n');
        // The request line is split on single spaces, so an extra space yields more than three
        // parts and the head is rejected.
        var premiere = lignes[0].Split(' ');
        if (premiere.Length != 3 || !premiere[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
            || !premiere[1].StartsWith('/'))
            return null;
        // Only these five methods are routed; any other verb rejects the whole head.
        if (premiere[0] is not ("GET" or "POST" or "PATCH" or "PUT" or "DELETE"))
            return null;

        // Header names compare case-insensitively, so "host" and "Host" are one entry.
        var entetes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ligne in lignes.Skip(1))
        {
            // The first empty line ends the head; anything after it is ignored here.
            if (ligne.Length == 0)
                break;
            var deuxPoints = ligne.IndexOf(':');
            // A line with no colon, or one starting with a colon (empty name), rejects the whole
            // head.
            if (deuxPoints <= 0)
                return null;
            var nom = ligne[..deuxPoints].Trim();
            // A second Host or Authorization rejects the head, so the checks never see two
            // candidates. Any other repeated header keeps its last value.
            if (entetes.ContainsKey(nom) && nom.Equals("Host", StringComparison.OrdinalIgnoreCase)
                || entetes.ContainsKey(nom) && nom.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                return null;
            entetes[nom] = ligne[(deuxPoints + 1)..].Trim();
        }

        // With no Content-Length the body length is 0.
        var longueur = 0;
        // A non-numeric, overflowing or negative Content-Length rejects the head rather than
        // defaulting to 0.
        if (entetes.TryGetValue("Content-Length", out var brute)
            && (!int.TryParse(brute, out longueur) || longueur < 0))
            return null;
        // Only Content-Length framing is read, so any chunked or other transfer coding is refused
        // outright.
        if (entetes.ContainsKey("Transfer-Encoding"))
            return null;
        return new Requete(premiere[0], premiere[1], entetes, longueur);
    }

    /// <summary>Motif de refus des contrôles.</summary>
    public enum Refus { Aucun, Hote, Origine, Jeton, Taille }

    /// <summary>
    /// Contrôles d'en-tête, placés avant tout routage, dans l'ordre :
    /// hôte, origine, taille, jeton.
    /// </summary>
    public static Refus Controler(Requete r, int port, string jeton)
    {
        if (!r.Entetes.TryGetValue("Host", out var hote)
            || hote != $"127.0.0.1:{port}" && !hote.Equals($"localhost:{port}", StringComparison.OrdinalIgnoreCase))
            return Refus.Hote;

        // Any Origin header, even an empty one, is refused.
        if (r.Entetes.ContainsKey("Origin"))
            return Refus.Origine;

        // Size is checked from the declared length, before the token.
        if (r.Longueur > CorpsMax)
            return Refus.Taille;

        // FixedTimeEquals returns false when lengths differ. A missing Authorization is compared
        // as an empty string, so it is always refused.
        var attendu = Encoding.UTF8.GetBytes("Bearer " + jeton);
        var recu = Encoding.UTF8.GetBytes(r.Entetes.TryGetValue("Authorization", out var valeur) ? valeur : "");
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(attendu, recu))
            return Refus.Jeton;

        return Refus.Aucun;
    }

    /// <summary>Route d'une requête, ou la réponse de refus.</summary>
    public abstract record Route
    {
        /// <summary>GET /etat.</summary>
        public sealed record Etat : Route;

        /// <summary>POST /action, action déjà validée contre la liste.</summary>
        public sealed record Action(string Nom) : Route;

        /// <summary>POST /dire, texte accepté (1 à TexteMax caractères une fois rogné).</summary>
        public sealed record Dire(string Texte) : Route;

        /// <summary>Passerelle de l'espace : méthode et cible transmises telles quelles.</summary>
        public sealed record Espace(string Methode, string Cible) : Route;

        /// <summary>Réponse de refus déjà décidée par le routeur.</summary>
        public sealed record Erreur(int Statut, string Code, string Message) : Route;
    }

    /// <summary>
    /// Routage de la requête vers une route, ou vers la réponse de refus.
    /// Le passe-plat de l'espace ne peut pas viser la sécurité du compte
    /// ni remonter hors de /api.
    /// </summary>
    public static Route Router(Requete r, string corps)
    {
        switch (r.Chemin)
        {
            case "/etat":
                // A known path with the wrong method gets 405, not 404.
                return r.Methode == "GET" ? new Route.Etat() : Methode("GET");

            case "/action":
                if (r.Methode != "POST")
                    return Methode("POST");
                // A body that is not a JSON object, or whose "action" is not a string, gives null
                // here and so a 400.
                var action = Champ(corps, "action");
                if (action is null || !Actions.Contains(action))
                    return new Route.Erreur(400, "parametre_invalide",
                        "action attendue parmi : " + string.Join(", ", Actions));
                return new Route.Action(action);

            case "/dire":
                if (r.Methode != "POST")
                    return Methode("POST");
                // Trimming happens before the length check, so whitespace-only text is rejected
                // and surrounding spaces do not count toward TexteMax.
                var texte = Champ(corps, "texte")?.Trim();
                if (string.IsNullOrEmpty(texte) || texte.Length > TexteMax)
                    return new Route.Erreur(400, "parametre_invalide",
                        $"texte attendu, de 1 à {TexteMax} caractères");
                return new Route.Dire(texte);

            default:
                if (r.Chemin.StartsWith("/api/", StringComparison.Ordinal))
                {
                    // Les routes de sécurité du compte restent celles de la page dédiée. Le chemin
                    // est contrôlé décodé et sans casse, comme l'espace le lira ; un segment « . »
                    // ou « .. » y est refusé, car l'adresse relayée les résout.
                    var chemin = Uri.UnescapeDataString(r.Chemin).Replace('\\', '/').ToLowerInvariant();
                    if (chemin.StartsWith("/api/securite", StringComparison.Ordinal)
                        || chemin is "/api/connexion" or "/api/deconnexion"
                        || chemin.StartsWith("/api/connexion/", StringComparison.Ordinal)
                        || chemin.Contains("..", StringComparison.Ordinal)
                        || chemin.Contains("/./", StringComparison.Ordinal))
                        return new Route.Erreur(403, "route_refusee",
                            "les routes de sécurité du compte restent celles de la page Sécurité");
                    // The raw target is forwarded, so the query string goes through unchanged.
                    return new Route.Espace(r.Methode, r.Cible);
                }
                return new Route.Erreur(404, "introuvable",
                    "routes : GET /etat, POST /action, POST /dire, /api/... (API.md)");
        }
    }

    private static Route Methode(string attendue) =>
        new Route.Erreur(405, "methode_refusee", "méthode attendue : " + attendue);

    /// <summary>Lit un champ texte d'un corps JSON, null s'il manque ou n'est pas du texte.</summary>
    private static string? Champ(string corps, string nom)
    {
        try
        {
            // An empty body throws JsonException and yields null. The literal null, or a number in
            // the field, also yields null.
            return JsonNode.Parse(corps) is JsonObject o
                && o[nom] is JsonValue v && v.TryGetValue<string>(out var texte) ? texte : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Réponse JSON complète, connexion fermée après envoi.</summary>
    public static byte[] Reponse(int statut, string json)
    {
        var corps = Encoding.UTF8.GetBytes(json);
        var raison = statut switch
        {
            200 => "OK",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            413 => "Payload Too Large",
            502 => "Bad Gateway",
            503 => "Service Unavailable",
            _ => "Status",
        };
        // Content-Length is the UTF-8 byte count, not the character count: "é" counts as 2.
        var tete = $"HTTP/1.1 {statut} {raison}\r\nContent-Type: application/json; charset=utf-8\r\n"
                 + $"Content-Length: {corps.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        // The head is pure ASCII; the reason phrases and header names contain no other characters.
        return [.. Encoding.ASCII.GetBytes(tete), .. corps];
    }

    /// <summary>Corps JSON d'une erreur : message et code.</summary>
    public static string Erreur(string code, string message) =>
        JsonSerializer.Serialize(new { message, code }, Lisible);

    /// <summary>Nouveau jeton : octets sûrs pour un en-tête, Base64url sans remplissage.</summary>
    public static string NouveauJeton() =>
        "cpl_" + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
