// Bouche-trou : l'espace en ligne, réduit à ce que la coque et le pont MCP lui demandent. Il tient lieu
// du point MCP d'un espace (POST /mcp en JSON-RPC, jeton bearer, version négociée par initialize) et
// de son API (/api/..., que la passerelle locale de la coque relaie avec les cookies de la fenêtre).
// Un seul outil, « echo », qui rend son argument texte.
//
//   dotnet run --project stubs/EspaceMcp -- <port> <jeton>
//
// Il écoute sur 127.0.0.1:<port> et écrit « prêt » sur la sortie standard une fois à l'écoute.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage : EspaceMcp <port> <jeton>");
    return 2;
}
var jeton = args[1];
string? version = null;

using var ecoute = new HttpListener();
ecoute.Prefixes.Add($"http://127.0.0.1:{port}/");
ecoute.Start();
Console.WriteLine("prêt");

while (true)
{
    var contexte = await ecoute.GetContextAsync();
    var (statut, corps) = Repondre(contexte.Request);
    contexte.Response.StatusCode = statut;
    if (corps is not null)
    {
        var octets = Encoding.UTF8.GetBytes(corps.ToJsonString());
        contexte.Response.ContentType = "application/json";
        await contexte.Response.OutputStream.WriteAsync(octets);
    }
    contexte.Response.Close();
}

(int, JsonNode?) Repondre(HttpListenerRequest requete)
{
    var texte = new StreamReader(requete.InputStream, Encoding.UTF8).ReadToEnd();
    var chemin = requete.Url!.AbsolutePath;

    // L'API de l'espace : l'écho de ce qui est arrivé.
    if (chemin.StartsWith("/api/", StringComparison.Ordinal))
        return (200, new JsonObject
        {
            ["methode"] = requete.HttpMethod,
            ["cible"] = requete.RawUrl,
            ["cookie"] = requete.Headers["Cookie"],
            ["corps"] = texte,
        });

    if (chemin != "/mcp" || requete.HttpMethod != "POST") return (404, null);
    if (requete.Headers["Authorization"] != "Bearer " + jeton) return (401, null);

    JsonObject message;
    try { message = JsonNode.Parse(texte) as JsonObject ?? throw new FormatException(); }
    catch (Exception) { return (400, Erreur(null, -32700, "pas un objet JSON")); }

    var id = message["id"]?.DeepClone();
    var methode = message["method"]?.GetValue<string>();
    if (methode != "initialize" && version is not null && requete.Headers["MCP-Protocol-Version"] != version)
        return (400, Erreur(id, -32600, "MCP-Protocol-Version attendu : " + version));
    // Une notification n'a pas de réponse.
    if (!message.ContainsKey("id")) return (202, null);

    var parametres = message["params"] as JsonObject;
    switch (methode)
    {
        case "initialize":
            version = parametres?["protocolVersion"]?.GetValue<string>() ?? "2025-06-18";
            return (200, Resultat(id, new JsonObject
            {
                ["protocolVersion"] = version,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = "espace-bouchon", ["version"] = "0" },
            }));
        case "tools/list":
            return (200, Resultat(id, new JsonObject
            {
                ["tools"] = new JsonArray(new JsonObject
                {
                    ["name"] = "echo",
                    ["description"] = "Rend le texte reçu.",
                    ["inputSchema"] = JsonNode.Parse("""{"type":"object","properties":{"texte":{"type":"string"}},"required":["texte"]}"""),
                }),
            }));
        case "tools/call" when (parametres?["name"]?.GetValue<string>() == "echo"):
            return (200, Resultat(id, new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = parametres["arguments"]?["texte"]?.DeepClone(),
                }),
            }));
        case "tools/call":
            return (200, Erreur(id, -32602, "outil inconnu"));
        default:
            return (200, Erreur(id, -32601, "méthode inconnue : " + methode));
    }
}

static JsonObject Resultat(JsonNode? id, JsonNode resultat) =>
    new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = resultat };

static JsonObject Erreur(JsonNode? id, int code, string texte) =>
    new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = texte } };
