using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Elleza.Core.Mcp;

// -------------------------------------------------------------------------
//  Le pont MCP entre l'assistant et l'espace en ligne
// -------------------------------------------------------------------------
//
//  Le pont lit chaque message JSON-RPC du client sur l'entree standard, le
//  fait passer sans l'interpreter a l'espace en ligne (POST, jeton bearer),
//  et rend la reponse telle quelle sur la sortie standard. Il garde la
//  version de contrat negociee par `initialize` pour les en-tetes des appels
//  suivants. Une notification `notifications/cancelled` coupe la requete
//  sortante qui porte l'id vise ; elle ne part pas vers l'espace.

public sealed class PontMcp
{
    /// <summary>-31001, code d'erreur propre au pont : le pont a repondu a la
    /// place de l'espace, parce que l'echange ne partait pas ou qu'il n'avait
    /// pas de sens. Il reste hors du bloc -32000..-32099 des erreurs de
    /// serveur.</summary>
    public const int CodePont = -31001;

    /// <summary>Cle de `_meta` ou un client donne la version de contrat
    /// choisie.</summary>
    private const string CleVersion = "io.modelcontextprotocol/protocolVersion";

    private readonly Uri _url;
    private readonly string _jeton;
    private readonly HttpClient _http;
    private readonly TextWriter _sortie;
    private readonly TextWriter _journal;
    private readonly TimeSpan _delai;
    private readonly (string Raison, string Comment)? _empechement;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _enVol = new();
    private readonly SemaphoreSlim _ecriture = new(1, 1);
    private string? _versionNegociee;

    public PontMcp(string url, string jeton, TextWriter sortie, TextWriter journal,
        HttpMessageHandler? gestionnaire = null, TimeSpan? delai = null)
    {
        // A token of spaces only counts as missing.
        _jeton = (jeton ?? "").Trim();
        _sortie = sortie;
        _journal = journal;
        _delai = delai ?? TimeSpan.FromMinutes(2);
        _http = gestionnaire is null ? new HttpClient() : new HttpClient(gestionnaire);
        // Le delai vaut par requete, par l'annulation : celui du client HTTP
        // ne joue pas.
        _http.Timeout = Timeout.InfiniteTimeSpan;

        if (!Uri.TryCreate(url, UriKind.Absolute, out _url!) ||
            (_url.Scheme != Uri.UriSchemeHttps && _url.Scheme != Uri.UriSchemeHttp))
        {
            _url = null!;
            _empechement = ("ELLEZA_URL illisible : « " + url + " »",
                "l'adresse MCP de l'espace, telle que https://app.espace.example/mcp");
        }
        else if (_jeton.Length == 0)
        {
            _empechement = ("ELLEZA_MCP_JETON manquant : le pont n'a pas de jeton à présenter",
                "créez un jeton sur la page Sécurité de l'espace, ou branchez l'assistant "
                + "depuis Elleza pour Windows");
        }
        if (_empechement is { } empechement) Dire(empechement.Raison + ". " + empechement.Comment + ".");
    }

    /// <summary>Le pont ne dit jamais rien par la sortie standard : elle porte
    /// le protocole. Son journal va au flux d'erreur.</summary>
    private void Dire(string message)
    {
        // Le journal peut etre deja ferme : une panne d'ecriture s'ignore.
        try { lock (_journal) _journal.WriteLine("[elleza mcp] " + message); } catch { }
    }

    public async Task<int> ExecuterAsync(TextReader entree)
    {
        var taches = new List<Task>();
        string? ligne;
        while ((ligne = await entree.ReadLineAsync()) is not null)
        {
            // Blank lines get no response at all.
            if (string.IsNullOrWhiteSpace(ligne)) continue;

            JsonNode? corps;
            try { corps = JsonNode.Parse(ligne); }
            catch (JsonException e)
            {
                // Une ligne illisible vient d'un client brouille : on le lui
                // dit, sans deranger l'espace en ligne.
                await EcrireAsync(new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["error"] = new JsonObject
                    {
                        ["code"] = -32700,
                        ["message"] = "ligne illisible : pas du JSON",
                        ["data"] = new JsonObject { ["pont"] = true, ["erreur"] = e.Message },
                    },
                });
                continue;
            }

            // La notification `notifications/cancelled` sert a couper la
            // requete sortante que le pont tient en attente ; elle ne part
            // pas vers l'espace.
            if (corps is JsonObject notification
                && Chaine(notification, "method") == "notifications/cancelled"
                && !notification.ContainsKey("id"))
            {
                // A `requestId` that is unknown or already finished is ignored without a response.
                if (notification["params"] is JsonObject parametres
                    && parametres["requestId"] is { } ciblee
                    && _enVol.TryRemove(ciblee.ToJsonString(), out var annulee))
                {
                    try { annulee.Cancel(); } catch (ObjectDisposedException) { /* traitement deja termine */ }
                }
                continue;
            }

            // Each message is relayed without waiting for the one before, so responses can leave
            // out of order; the client pairs them by id. Dropping finished tasks keeps the list to
            // the calls still open.
            taches.RemoveAll(t => t.IsCompleted);
            taches.Add(RelayerAsync(corps));
        }
        // At the end of the input, the calls still open finish before the exit code 0.
        await Task.WhenAll(taches);
        return 0;
    }

    /// <summary>Une requete a un `method` et un `id` ; une notification n'a
    /// pas d'`id`, une reponse pas de `method`.</summary>
    private static bool EstRequete(JsonNode? m)
        => m is JsonObject o && Chaine(o, "method") is not null && o.ContainsKey("id");

    private async Task RelayerAsync(JsonNode? corps)
    {
        // Une requete se doit de recevoir une reponse : c'est le contrat de
        // JSON-RPC. Ce n'est pas le cas d'une notification, dont l'erreur
        // ne part qu'au journal.
        bool requete = EstRequete(corps);
        // The id is cloned because a JsonNode belongs to a single parent, and it goes into another
        // object. A notification has no id.
        var id = requete ? corps?["id"]?.DeepClone() : null;
        string? methode = corps is JsonObject o ? Chaine(o, "method") : null;

        if (_empechement is { } empechement)
        {
            if (requete) await EcrireAsync(ErreurPont(id, empechement.Raison,
                new JsonObject { ["indice"] = empechement.Comment }));
            else Dire("message ignoré : " + empechement.Raison);
            return;
        }

        // The same token carries both the delay and the client's cancellation; both end in
        // OperationCanceledException, told apart only by whether the entry is still in `_enVol`.
        using var annulation = new CancellationTokenSource(_delai);
        string? cle = id?.ToJsonString();
        if (cle is not null) _enVol[cle] = annulation;
        HttpResponseMessage reponse;
        string texte;
        try
        {
            using var demande = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(corps?.ToJsonString(Texte) ?? "null", new UTF8Encoding(false), "application/json"),
            };
            // Content-Type est deja fixe par le StringContent.
            foreach (var (nom, valeur) in EntetesPour(corps, _versionNegociee))
                if (nom != "Content-Type") demande.Headers.TryAddWithoutValidation(nom, valeur);
            demande.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jeton);
            reponse = await _http.SendAsync(demande, annulation.Token);
            // The body is read under the same token, so the delay also covers a slow SSE stream.
            texte = await reponse.Content.ReadAsStringAsync(annulation.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // Un appel deja retire de la liste a ete annule par le client :
            // il a deja clos l'echange.
            bool annuleParClient = cle is not null && !_enVol.ContainsKey(cle);
            if (cle is not null) _enVol.TryRemove(cle, out _);
            if (annuleParClient) return;
            // With the default delay of two minutes, the message says "120 s".
            string erreur = e is OperationCanceledException
                ? $"l'espace n'a pas répondu en {(int)_delai.TotalSeconds} s"
                : "espace injoignable : " + e.Message;
            if (requete)
                await EcrireAsync(ErreurPont(id, erreur, new JsonObject { ["indice"] = "le réseau, ou l'adresse ELLEZA_URL" }));
            else
                Dire(erreur + " (notification " + methode + ")");
            return;
        }
        // La reponse ne s'envoie qu'apres le retrait de l'appel en attente :
        // une annulation qui arrive ensuite joue a vide.
        if (cle is not null && !_enVol.TryRemove(cle, out _))
            return; // annule par le client : il a deja clos l'echange

        using (reponse)
        {
            // Media type only, lowercased: "Text/Event-Stream; charset=utf-8" counts as SSE.
            string genre = reponse.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
            int statut = (int)reponse.StatusCode;
            // Un JSON-RPC, en une reponse ou par flux SSE ; une erreur de
            // l'espace traverse intacte, code et message dedans.
            List<JsonNode?>? messages;
            try
            {
                // An empty body, such as a 202 for a notification, gives no message; for a
                // request, the error below answers instead.
                messages = texte.Trim().Length == 0
                    ? []
                    : genre == "text/event-stream" ? MessagesSse(texte) : [JsonNode.Parse(texte)];
            }
            catch (JsonException) { messages = null; }
            // Une requete recoit toujours une reponse, meme quand l'espace
            // n'en donne pas de lisible.
            if (messages is null || (requete && messages.Count == 0))
            {
                string erreur = messages is not null
                    ? $"l'espace n'a rien répondu (HTTP {statut})"
                    : $"réponse illisible de l'espace (HTTP {statut})";
                if (requete) await EcrireAsync(ErreurPont(id, erreur, new JsonObject
                {
                    ["statut"] = statut,
                    ["texte"] = texte.Length > 300 ? texte[..300] : texte,
                }));
                else Dire(erreur);
                return;
            }

            foreach (var message in messages)
            {
                if (message is JsonObject objet)
                {
                    // Une erreur sans id en reponse a une requete recoit l'id
                    // de celle-ci, pour que le client puisse l'apparier.
                    if (requete && objet.ContainsKey("error") && !objet.ContainsKey("id")) objet["id"] = id?.DeepClone();
                    // Le `initialize` qui passe emporte la version de contrat
                    // choisie : les appels suivants la portent en en-tete.
                    if (methode == "initialize"
                        && objet["result"] is JsonObject resultat
                        && Chaine(resultat, "protocolVersion") is { } version)
                        _versionNegociee = version;
                    // Une notification refusee par l'espace ne va qu'au
                    // journal : le client n'attend pas de reponse.
                    if (methode is not null && !requete && objet.ContainsKey("error"))
                    {
                        Dire($"notification {methode} refusée par l'espace : {objet["error"]?["message"]}");
                        continue;
                    }
                }
                // A message that parsed to null is written as "null".
                await EcrireAsync(message);
            }
        }
    }

    private async Task EcrireAsync(JsonNode? message)
    {
        // Relays run concurrently: without this lock, two responses could interleave inside one
        // stdout line.
        await _ecriture.WaitAsync();
        try
        {
            await _sortie.WriteLineAsync(message?.ToJsonString(Texte) ?? "null");
            await _sortie.FlushAsync();
        }
        finally { _ecriture.Release(); }
    }

    private JsonObject ErreurPont(JsonNode? id, string message, JsonObject? data = null)
    {
        var detail = data ?? new JsonObject();
        detail["pont"] = true;
        detail["url"] = _url?.AbsoluteUri;
        var reponse = new JsonObject { ["jsonrpc"] = "2.0" };
        // Seul un `id` chaine ou entier est un identifiant JSON-RPC : la
        // reponse n'en porte pas d'autre.
        if (id is JsonValue v && (v.TryGetValue(out string? _) || v.TryGetValue(out long _)))
            reponse["id"] = id.DeepClone();
        reponse["error"] = new JsonObject { ["code"] = CodePont, ["message"] = message, ["data"] = detail };
        return reponse;
    }

    /// <summary>Les en-tetes HTTP d'un message : Accept, version de contrat,
    /// methode et nom visible de l'appel.</summary>
    public static List<(string Nom, string Valeur)> EntetesPour(JsonNode? corps, string? versionNegociee)
    {
        var entetes = new List<(string Nom, string Valeur)> { ("Accept", "application/json, text/event-stream") };

        if (corps is not JsonObject message)
        {
            // A body that is not an object, such as an array, carries only Accept and the
            // negotiated version.
            if (versionNegociee is not null) entetes.Add(("MCP-Protocol-Version", versionNegociee));
            return entetes;
        }

        string? methode = Chaine(message, "method");
        var parametres = message["params"] as JsonObject;

        // La version portee dans `_meta` prime ; sinon la version negociee,
        // sauf sur `initialize`.
        if (parametres?["_meta"] is JsonObject meta && Chaine(meta, CleVersion) is { } choisie)
            entetes.Add(("MCP-Protocol-Version", choisie));
        else if (versionNegociee is not null && methode != "initialize")
            entetes.Add(("MCP-Protocol-Version", versionNegociee));

        if (methode is not null) entetes.Add(("Mcp-Method", ValeurEntete(methode)));

        string? nom = methode switch
        {
            "resources/read" when parametres is not null => Chaine(parametres, "uri"),
            "tools/call" or "prompts/get" when parametres is not null => Chaine(parametres, "name"),
            _ => null,
        };
        if (nom is not null) entetes.Add(("Mcp-Name", ValeurEntete(nom)));
        return entetes;
    }

    /// <summary>Une valeur d'en-tete lisible telle quelle, sinon sa forme
    /// codee =?base64?...?= ; une valeur qui a deja cette forme est codee
    /// aussi, pour rester sans ambiguite.</summary>
    public static string ValeurEntete(string v)
        => Visible.IsMatch(v) && !DejaCode.IsMatch(v)
            ? v
            : "=?base64?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(v)) + "?=";

    /// <summary>Les messages d'un flux SSE : les evenements separes par une
    /// ligne vide, chacun JSON sur ses lignes data:, rejointes par LF. Un
    /// evenement sans data, ou vide, est saute ; un JSON casse leve une
    /// JsonException.</summary>
    public static List<JsonNode?> MessagesSse(string texte)
    {
        var messages = new List<JsonNode?>();
        // Events are separated by a blank line, with LF or CRLF endings.
        foreach (string bloc in Regex.Split(texte, @"\r?\n\r?\n"))
        {
            var donnees = Regex.Split(bloc, @"\r?\n").Where(l => l.StartsWith("data:", StringComparison.Ordinal))
                .Select(l => l[5..].StartsWith(' ') ? l[6..] : l[5..]).ToList();
            string corps = string.Join("\n", donnees);
            // A block of just `event:` or comment lines gives no message.
            if (donnees.Count > 0 && corps.Trim().Length > 0) messages.Add(JsonNode.Parse(corps));
        }
        return messages;
    }

    /// <summary>
    /// A non-string value gives null: a message whose `method` is 5 is neither a request nor a
    /// notification here.
    /// </summary>
    private static string? Chaine(JsonObject o, string cle)
        => o[cle] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>Le corps part en Unicode litteral, sans echappement des
    /// caracteres non ASCII.</summary>
    private static readonly JsonSerializerOptions Texte = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Une valeur d'en-tete en ASCII visible, sans espace de bord ;
    /// et la forme deja codee =?base64?...?=.</summary>
    private static readonly Regex Visible = new(@"^[\x21-\x7e]([\x20-\x7e]*[\x21-\x7e])?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// A plain value that already looks like "=?base64?...?=" is encoded again, so the server
    /// cannot read it as encoded.
    /// </summary>
    private static readonly Regex DejaCode = new(@"^=\?base64\?.*\?=\z", RegexOptions.CultureInvariant);
}
