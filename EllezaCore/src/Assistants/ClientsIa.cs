using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Elleza.Core.Coque;

namespace Elleza.Core.Assistants;

/// <summary>
/// Les assistants que l'on branche au Elleza, et ce qu'il faut écrire
/// chez chacun pour qu'ils y soient admis.
/// </summary>
/// <remarks>
/// <para>Ce fichier est fait de texte et d'objets, sans rien qui sache où se trouvent les
/// fichiers d'un assistant.</para>
/// <para>Le jeton passe par l'en-tête HTTP ou l'environnement, jamais dans l'adresse : une
/// adresse se remet dans un historique, un journal de proxy ou un favori.</para>
/// <para>Un fichier absent ou vide devient un fichier neuf ; un fichier qui n'est pas un
/// objet JSON refuse d'être écrit plutôt que d'être remplacé.</para>
/// </remarks>
public static class ClientsIa
{
    /// <summary>Le nom sous lequel chacun retrouve le Elleza dans l'annuaire de ses outils.</summary>
    public const string NomServeur = "elleza";

    /// <summary>
    /// Each member needs a matching row in the table below, because the lookups rely on it.
    /// </summary>
    public enum Client { ClaudeCode, ClaudeDesktop, Cursor, Codex, VsCode }

    /// <summary>Chaque client : sa clé, son nom en clair.</summary>
    public static IReadOnlyList<(Client Client, string Cle, string Nom)> Tous { get; } =
    [
        (Client.ClaudeCode,    "claude-code",    "Claude Code"),
        (Client.ClaudeDesktop, "claude-desktop", "Claude Desktop"),
        (Client.Cursor,        "cursor",         "Cursor"),
        (Client.Codex,         "codex",          "Codex"),
        (Client.VsCode,        "vscode",         "VS Code"),
    ];

    /// <summary>
    /// Returns null for an unknown key; the comparison is case-sensitive.
    /// </summary>
    public static Client? Lire(string cle) =>
        Tous.Where(c => c.Cle == cle).Select(c => (Client?)c.Client).FirstOrDefault();

    /// <summary>
    /// Throws if a Client value is missing from the table, so every enum member needs a row in it.
    /// </summary>
    public static string Cle(Client c) => Tous.First(t => t.Client == c).Cle;
    public static string Nom(Client c) => Tous.First(t => t.Client == c).Nom;

    /// <summary>Un jeton : « ck_ » suivi de 43 caractères base64url.</summary>
    public static bool JetonValide(string? jeton) => jeton is not null && FormeJeton.IsMatch(jeton);

    /// <summary>
    /// Une adresse admise : le chemin <c>/mcp</c>, sans requête, fragment ni identifiants,
    /// sur l'espace ou à la même origine que le serveur.
    /// </summary>
    public static bool AdresseAdmise(Uri mcp, Uri serveur) =>
        mcp.IsAbsoluteUri
        && mcp.AbsolutePath == "/mcp"
        && string.IsNullOrEmpty(mcp.Query)
        && string.IsNullOrEmpty(mcp.Fragment)
        && string.IsNullOrEmpty(mcp.UserInfo)
        && (Navigation.EstEspace(mcp) || Navigation.MemeOrigine(mcp, serveur));

    /// <summary>Le contenu nomme-t-il déjà l'adresse, sans égard à la casse.</summary>
    public static bool Branche(string? contenu, Uri mcp) =>
        contenu is not null && contenu.Contains(mcp.AbsoluteUri, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the bearer header value; callers pass a token they have already checked.
    /// </summary>
    private static string Autorisation(string jeton) => "Bearer " + jeton;

    // --- ce que chacun déclare au prochain lancement ----------------------------------

    public static string ClaudeCode(Uri mcp, string jeton) => new JsonObject
    {
        ["type"] = "http",
        ["url"] = mcp.AbsoluteUri,
        ["headers"] = new JsonObject { ["Authorization"] = Autorisation(jeton) },
    }.ToJsonString();

    /// <summary>
    /// Hands the address and token through the environment of a launched command, not through a
    /// header.
    /// </summary>
    public static string ClaudeDesktop(string? existant, string exe, Uri mcp, string jeton) =>
       Fusionner(existant, "mcpServers", new()
        {
            ["command"] = exe,
            ["args"] = new JsonArray("mcp"),
            ["env"] = new JsonObject { ["ELLEZA_URL"] = mcp.AbsoluteUri, ["ELLEZA_MCP_JETON"] = jeton },
        });

    public static string Cursor(string? existant, Uri mcp, string jeton) =>
        Fusionner(existant, "mcpServers", new()
        {
            ["url"] = mcp.AbsoluteUri,
            ["headers"] = new JsonObject { ["Authorization"] = Autorisation(jeton) },
        });

    public static string VsCode(string? existant, Uri mcp, string jeton) =>
        Fusionner(existant, "servers", new()
        {
            ["type"] = "http",
            ["url"] = mcp.AbsoluteUri,
            ["headers"] = new JsonObject { ["Authorization"] = Autorisation(jeton) },
        });

    // L'ancien bloc du Elleza et ses sous-tables sont retirés, le neuf va en fin de fichier.
    public static string Codex(string? existant, Uri mcp, string jeton)
    {
        // This header must match the table that the loop strips, or each run would leave the old
        // block and append another.
        const string ligne = "[mcp_servers.elleza]";
        var lignes = new List<string>();
        bool retiree = false;
        foreach (var l in (existant ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var t = l.Trim();
            if (t.StartsWith('['))
            {
                // A header line opens or closes a skip: the Elleza table and every subtable
                // under it are dropped until the next header, so no second copy accumulates.
                retiree = t == ligne || t.StartsWith("[mcp_servers.elleza.", StringComparison.Ordinal);
            }
            if (!retiree) lignes.Add(l);
        }
        while (lignes.Count > 0 && lignes[lignes.Count - 1].Trim().Length == 0) lignes.RemoveAt(lignes.Count - 1);
        // One blank line separates the new block from kept content; trailing blanks were trimmed
        // just before, so the file never grows between runs.
        if (lignes.Count > 0) lignes.Add("");
        lignes.Add(ligne);
        lignes.Add($"url = \"{Toml(mcp.AbsoluteUri)}\"");
        lignes.Add($"http_headers = {{ Authorization = \"{Toml(Autorisation(jeton))}\" }}");
        return string.Join("\n", lignes) + "\n";
    }

    /// <summary>
    /// Escapes backslash before quote; the reverse order would double the backslash added in front
    /// of each quote.
    /// </summary>
    private static string Toml(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Ajoute ou met à jour l'entrée du Elleza sans défaire ce qui y était déjà.
    /// </summary>
    /// <remarks>
    /// Un fichier vide ou absent devient un fichier neuf ; un fichier qui n'est pas du
    /// JSON, ou dont la clé voulue n'est pas un objet, n'est pas écrasé — on ne remplace
    /// pas ce qu'on ne comprend pas. L'ordre des autres serveurs est gardé.
    /// </remarks>
    private static string Fusionner(string? existant, string cle, JsonObject serveur)
    {
        // Null, empty or whitespace-only input starts a fresh object; any parsed root that is not
        // an object throws.
        JsonObject racine = string.IsNullOrWhiteSpace(existant)
            ? new JsonObject()
            : (JsonNode.Parse(existant, documentOptions: Lecture) as JsonObject
               ?? throw new FormatException("le fichier n'est pas un objet JSON"));
        if (racine[cle] is not JsonObject servers)
        {
            // A present key that is not an object is refused rather than replaced, so a
            // hand-written value is never lost.
            if (racine[cle] is not null)
                throw new FormatException($"« {cle} » n'est pas un objet");
            racine[cle] = servers = new JsonObject();
        }
        // Assigning by name replaces only the Elleza entry; other servers keep their place and
        // order.
        servers[NomServeur] = serveur;
        // Ends with the platform newline, whereas the Codex text always ends with a bare newline.
        return racine.ToJsonString(Ecriture) + Environment.NewLine;
    }

    /// <summary>
    /// The \z anchor, unlike $, rejects a token followed by a trailing newline.
    /// </summary>
    private static readonly Regex FormeJeton =
        new(@"^ck_[A-Za-z0-9_-]{43}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Les <c>&amp;</c> deviennent <c>\u0026</c> par défaut : un fichier qu'un humain
    /// doit pouvoir relire tel quel ne s'écrit pas en escapes.
    /// </summary>
    private static readonly JsonSerializerOptions Ecriture = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Ce qu'un fichier placé à la main peut contenir sans qu'on refuse de l'ouvrir
    private static readonly JsonDocumentOptions Lecture = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
