using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Elleza.Core.Coque;

namespace Elleza.Services;

/// <summary>
/// L'API locale : HTTP sur 127.0.0.1, une réponse par connexion, selon les règles d'ApiLocale. Le port
/// et le jeton de chaque démarrage sont écrits dans api.json, au dossier des données, où un outil local
/// les lit.
/// </summary>
public sealed class ServeurLocal : IDisposable
{
    private readonly Func<Uri> _serveur;
    private readonly Func<Uri, Task<string>> _cookies;
    private readonly Func<ApiLocale.Route, Task<(int Statut, string Json)>> _coque;
    private readonly int _port;
    private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
    private TcpListener? _ecoute;

    /// <param name="serveur">Le serveur courant, vers lequel passent les /api/...</param>
    /// <param name="cookies">Les cookies de la fenêtre principale pour une adresse.</param>
    /// <param name="coque">Ce que la coque répond à /etat, /action et /dire.</param>
    public ServeurLocal(Func<Uri> serveur, Func<Uri, Task<string>> cookies,
        Func<ApiLocale.Route, Task<(int Statut, string Json)>> coque, int port = ApiLocale.PortParDefaut)
    {
        _serveur = serveur;
        _cookies = cookies;
        _coque = coque;
        _port = port;
    }

    /// <summary>Le jeton de ce démarrage.</summary>
    public string Jeton { get; } = ApiLocale.NouveauJeton();

    /// <summary>Écoute ; un port déjà pris est journalisé, et la coque continue sans l'API locale.</summary>
    public void Demarrer()
    {
        try
        {
            _ecoute = new TcpListener(IPAddress.Loopback, _port);
            _ecoute.Start();
            Directory.CreateDirectory(Chemins.Dossier);
            File.WriteAllText(Path.Combine(Chemins.Dossier, "api.json"),
                JsonSerializer.Serialize(new { port = _port, jeton = Jeton }));
        }
        catch (Exception e) when (e is SocketException or IOException or UnauthorizedAccessException)
        {
            Journal.Ecrire($"API locale : pas d'écoute sur le port {_port}", e);
            Dispose();
            return;
        }
        _ = AccepterAsync(_ecoute);
    }

    private async Task AccepterAsync(TcpListener ecoute)
    {
        while (true)
        {
            TcpClient client;
            try { client = await ecoute.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // l'écoute est arrêtée
            _ = ServirAsync(client);
        }
    }

    private async Task ServirAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var flux = client.GetStream();
                await flux.WriteAsync(await RepondreAsync(flux));
            }
            catch (Exception e)
            {
                Journal.Ecrire("API locale", e);
            }
        }
    }

    private static byte[] Erreur(int statut, string code, string message) =>
        ApiLocale.Reponse(statut, ApiLocale.Erreur(code, message));

    private async Task<byte[]> RepondreAsync(NetworkStream flux)
    {
        // La tête, jusqu'à sa ligne vide, TeteMax octets au plus.
        var tampon = new byte[ApiLocale.TeteMax];
        int lu = 0, fin;
        while ((fin = FinDeTete(tampon, lu)) < 0)
        {
            var n = lu < tampon.Length ? await flux.ReadAsync(tampon.AsMemory(lu)) : 0;
            if (n == 0) return Erreur(400, "requete_invalide", "tête de requête incomplète ou trop longue");
            lu += n;
        }
        var requete = ApiLocale.Lire(Encoding.UTF8.GetString(tampon, 0, fin));
        if (requete is null) return Erreur(400, "requete_invalide", "requête HTTP illisible");

        switch (ApiLocale.Controler(requete, _port, Jeton))
        {
            case ApiLocale.Refus.Hote: return Erreur(403, "hote_refuse", "hôte attendu : 127.0.0.1 ou localhost, port compris");
            case ApiLocale.Refus.Origine: return Erreur(403, "origine_refusee", "une page web ne peut pas appeler l'API locale");
            case ApiLocale.Refus.Taille: return Erreur(413, "trop_grand", $"corps de {ApiLocale.CorpsMax} octets au plus");
            case ApiLocale.Refus.Jeton: return Erreur(401, "jeton_invalide", "jeton attendu : Authorization: Bearer <jeton de api.json>");
        }

        // Le corps de la longueur annoncée ; une partie est peut-être déjà lue avec la tête.
        var corps = new byte[requete.Longueur];
        var recu = Math.Min(lu - fin, corps.Length);
        Array.Copy(tampon, fin, corps, 0, recu);
        while (recu < corps.Length)
        {
            var n = await flux.ReadAsync(corps.AsMemory(recu));
            if (n == 0) return Erreur(400, "requete_invalide", "corps incomplet");
            recu += n;
        }

        var route = ApiLocale.Router(requete, Encoding.UTF8.GetString(corps));
        switch (route)
        {
            case ApiLocale.Route.Erreur e:
                return Erreur(e.Statut, e.Code, e.Message);
            case ApiLocale.Route.Espace e:
                return await RelayerAsync(e, requete, corps);
            default:
                var (statut, json) = await _coque(route);
                return ApiLocale.Reponse(statut, json);
        }
    }

    /// <summary>La position qui suit la ligne vide de la tête, -1 tant qu'elle n'est pas lue.</summary>
    private static int FinDeTete(byte[] tampon, int lu)
    {
        for (var i = 0; i + 1 < lu; i++)
        {
            if (tampon[i] != '\n') continue;
            if (tampon[i + 1] == '\n') return i + 2;
            if (tampon[i + 1] == '\r' && i + 2 < lu && tampon[i + 2] == '\n') return i + 3;
        }
        return -1;
    }

    /// <summary>Le passe-plat : la même méthode et la même cible sur le serveur, avec la session de la fenêtre principale.</summary>
    private async Task<byte[]> RelayerAsync(ApiLocale.Route.Espace route, ApiLocale.Requete requete, byte[] corps)
    {
        var serveur = _serveur();
        var cookies = await _cookies(serveur);
        if (cookies.Length == 0)
            return Erreur(503, "session_absente", "la fenêtre principale n'a pas de session sur " + serveur.Host);

        using var demande = new HttpRequestMessage(new HttpMethod(route.Methode), new Uri(serveur, route.Cible));
        demande.Headers.TryAddWithoutValidation("Cookie", cookies);
        if (corps.Length > 0)
        {
            demande.Content = new ByteArrayContent(corps);
            if (requete.Entetes.TryGetValue("Content-Type", out var genre))
                demande.Content.Headers.TryAddWithoutValidation("Content-Type", genre);
        }
        try
        {
            using var reponse = await _http.SendAsync(demande);
            return ApiLocale.Reponse((int)reponse.StatusCode, await reponse.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException e)
        {
            return Erreur(502, "espace_injoignable", "espace injoignable : " + e.Message);
        }
    }

    public void Dispose()
    {
        _ecoute?.Stop();
        _ecoute = null;
        _http.Dispose();
    }
}
