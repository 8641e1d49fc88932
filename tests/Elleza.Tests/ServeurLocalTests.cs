/*
 * Exercises ServeurLocal over raw TCP, writing requests the way a local tool would. Each instance
 * points ELLEZA_DOSSIER at a fresh temp folder, so the server's api.json and journal.log land
 * there; Dispose clears the variable. The server takes functions for the space address and
 * cookies, a route handler and a port. The first case checks token and origin checks, local
 * routes, and relaying /api requests to the EspaceMcp process, which echoes what it got. The
 * second checks the 503 and 502 paths and a taken port.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Elleza.Core.Coque;
using Elleza.Services;

namespace Elleza.Tests;

public class ServeurLocalTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance, so cases never share files.
    /// </summary>
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public ServeurLocalTests() => Environment.SetEnvironmentVariable("ELLEZA_DOSSIER", _dossier);

    public void Dispose() => Environment.SetEnvironmentVariable("ELLEZA_DOSSIER", null);

    /// <summary>Une requête en TCP, telle qu'un outil local l'écrit ; rend la réponse entière.</summary>
    private static async Task<(int Statut, string Corps)> Envoyer(int port, string requete)
    {
        // A fresh connection per request.
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var flux = client.GetStream();
        await flux.WriteAsync(Encoding.UTF8.GetBytes(requete));
        // Reading to the end relies on the server closing the connection after its response.
        var reponse = await new StreamReader(flux, Encoding.UTF8).ReadToEndAsync();
        // The head and body are split at the first blank line. The status is the second
        // space-separated token of the status line, as in "HTTP/1.1 200 OK".
        var parties = reponse.Split("\r\n\r\n", 2);
        return (int.Parse(parties[0].Split(' ')[1]), parties[1]);
    }

    [Fact]
    public async Task Repond_en_TCP_et_relaie_l_api_a_l_espace()
    {
        var (espace, adresse) = await Processus.EspaceAsync("ck_essai");
        var port = Processus.PortLibre();
        var routes = new List<ApiLocale.Route>();
        using var serveur = new ServeurLocal(() => adresse, _ => Task.FromResult("session=abc; theme=clair"),
            route => { routes.Add(route); return Task.FromResult((200, """{"ok":true}""")); }, port);
        try
        {
            // Starting writes api.json with the port and the bearer token clients must present.
            serveur.Demarrer();
            var fichier = JsonNode.Parse(File.ReadAllText(Path.Combine(_dossier, "api.json")))!;
            Assert.Equal(port, (int)fichier["port"]!);
            var jeton = (string)fichier["jeton"]!;
            // Host plus a valid bearer token, reused by every authorised request below.
            var tete = $"Host: 127.0.0.1:{port}\r\nAuthorization: Bearer {jeton}\r\n";

            // Each local route reaches the handler as an ApiLocale.Route value, recorded in order.
            Assert.Equal((200, """{"ok":true}"""), await Envoyer(port, $"GET /etat HTTP/1.1\r\n{tete}\r\n"));
            Assert.IsType<ApiLocale.Route.Etat>(Assert.Single(routes));

            var corps = """{"texte":"bonjour"}""";
            // Content-Length uses the character count, which equals the byte count because the
            // body is ASCII.
            Assert.Equal(200, (await Envoyer(port, $"POST /dire HTTP/1.1\r\n{tete}Content-Length: {corps.Length}\r\n\r\n{corps}")).Statut);
            Assert.Equal(new ApiLocale.Route.Dire("bonjour"), routes[1]);

            // A wrong token gives 401 and a foreign Origin gives 403. The count of 2 shows neither
            // reached the route handler.
            Assert.Equal(401, (await Envoyer(port, $"GET /etat HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nAuthorization: Bearer faux\r\n\r\n")).Statut);
            Assert.Equal(403, (await Envoyer(port, $"GET /etat HTTP/1.1\r\n{tete}Origin: https://exemple.org\r\n\r\n")).Statut);
            Assert.Equal(2, routes.Count);

            // "{{}}" in the interpolated string yields the two-byte body "{}". The /api path is
            // relayed with its query and with the cookie string from the cookie function.
            var (statut, echo) = await Envoyer(port, $"PUT /api/taches/3?x=1 HTTP/1.1\r\n{tete}Content-Type: application/json\r\nContent-Length: 2\r\n\r\n{{}}");
            Assert.Equal(200, statut);
            var recu = JsonNode.Parse(echo)!;
            Assert.Equal(("PUT", "/api/taches/3?x=1", "session=abc; theme=clair", "{}"),
                ((string?)recu["methode"], (string?)recu["cible"], (string?)recu["cookie"], (string?)recu["corps"]));
        }
        finally
        {
            // The child process is killed even when an assertion fails.
            espace.Kill();
        }
    }

    [Fact]
    public async Task Sans_port_sans_session_sans_espace()
    {
        var port = Processus.PortLibre();
        var cookies = "";
        // The space address gets a fresh free port where nothing listens.
        using var serveur = new ServeurLocal(() => new Uri($"http://127.0.0.1:{Processus.PortLibre()}/"), _ => Task.FromResult(cookies),
            _ => throw new InvalidOperationException(), port);
        serveur.Demarrer();
        var requete = $"GET /api/taches HTTP/1.1\r\nHost: localhost:{port}\r\nAuthorization: Bearer {serveur.Jeton}\r\n\r\n";
        // With empty cookies the request stops at 503 before any relay. Once a session cookie
        // exists, the relay is attempted, cannot connect, and gives 502.
        Assert.Equal(503, (await Envoyer(port, requete)).Statut);
        cookies = "session=abc";
        Assert.Equal(502, (await Envoyer(port, requete)).Statut);

        // Le port pris : la coque continue sans, et le journal le dit.
        using var second = new ServeurLocal(() => new Uri("http://localhost/"), _ => Task.FromResult(""), _ => throw new InvalidOperationException(), port);
        // A second server on the same port starts without throwing and logs the failure.
        second.Demarrer();
        Assert.Contains($"pas d'écoute sur le port {port}", File.ReadAllText(Path.Combine(_dossier, "journal.log")));
    }
}
