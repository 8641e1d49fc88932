/*
 * Covers the pure pieces of the local API one at a time. Lire parses a request head into a
 * Requete, or returns null. Controler picks the first refusal that applies. Router turns a checked
 * request and its body into a route or an error status. Reponse builds the bytes that go back.
 * Tete builds heads that already carry a valid host and bearer token, so the routing tests vary
 * only the method, target and body.
 */
using System.Text;
using Elleza.Core.Coque;
using static Elleza.Core.Coque.ApiLocale;

namespace Elleza.Tests;

public class ApiLocaleTests
{
    private const int Port = PortParDefaut;
    private const string Jeton = "cpl_abc";

    /// <summary>
    /// The caller's extra headers come last, followed by the blank CRLF line that closes the head.
    /// The null-forgiving operator assumes Lire accepts this well-formed head.
    /// </summary>
    private static Requete Tete(string methode, string cible, string entetes = "") =>
        Lire($"{methode} {cible} HTTP/1.1\r\nHost: 127.0.0.1:{Port}\r\nAuthorization: Bearer {Jeton}\r\n{entetes}\r\n")!;

    [Fact]
    public void Lire_CRLF_et_LF()
    {
        // Bare LF line ends are accepted. A lower-case host header is read back under Host, so
        // header lookup ignores case. The query stays in Cible but not in Chemin, and bytes after
        // the blank line are not part of the head.
        var r = Lire("POST /dire?x=1 HTTP/1.1\nhost: localhost:47321\nContent-Length: 12\n\nignoré")!;
        Assert.Equal(("POST", "/dire?x=1", "/dire", 12), (r.Methode, r.Cible, r.Chemin, r.Longueur));
        Assert.Equal("localhost:47321", r.Entetes["Host"]);
        // Without a Content-Length header, the body length is zero.
        Assert.Equal(0, Lire("GET /etat HTTP/1.1\r\nHost: a\r\n\r\n")!.Longueur);
    }

    /// <summary>
    /// Each of these heads is refused as a whole: a doubled space, a target without a leading
    /// slash, a protocol other than HTTP/1.1, the HEAD method, a header line without a colon, a
    /// repeated Host or Authorization (in either case), a non-numeric or negative length, and
    /// chunked transfer encoding.
    /// </summary>
    [Theory]
    [InlineData("GET  /etat HTTP/1.1\r\n\r\n")]
    [InlineData("GET etat HTTP/1.1\r\n\r\n")]
    [InlineData("GET /etat HTTP/2\r\n\r\n")]
    [InlineData("HEAD /etat HTTP/1.1\r\n\r\n")]
    [InlineData("GET /etat HTTP/1.1\r\nsans deux-points\r\n\r\n")]
    [InlineData("GET /etat HTTP/1.1\r\nHost: a\r\nhost: b\r\n\r\n")]
    [InlineData("GET /etat HTTP/1.1\r\nAuthorization: a\r\nAuthorization: b\r\n\r\n")]
    [InlineData("POST /dire HTTP/1.1\r\nContent-Length: dix\r\n\r\n")]
    [InlineData("POST /dire HTTP/1.1\r\nContent-Length: -1\r\n\r\n")]
    [InlineData("POST /dire HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n")]
    public void Lire_refuse_une_tete_douteuse(string tete) => Assert.Null(Lire(tete));

    /// <summary>
    /// Controler checks host, then origin, then size, then token, and reports the first failure. So
    /// a good token on the wrong port gives Hote, and an oversized request with an Origin header
    /// gives Origine, not Taille. An Origin header that is present but empty is still refused. The
    /// size limit is inclusive: 1048576 passes and 1048577 does not. A host written LOCALHOST in
    /// capitals is accepted.
    /// </summary>
    [Theory]
    [InlineData("Host: 127.0.0.1:1\r\nAuthorization: Bearer cpl_abc\r\n", Refus.Hote)]
    [InlineData("Host: exemple.org:47321\r\n", Refus.Hote)]
    [InlineData("Authorization: Bearer cpl_abc\r\n", Refus.Hote)]
    [InlineData("Host: 127.0.0.1:47321\r\nOrigin: \r\nContent-Length: 99999999\r\n", Refus.Origine)]
    [InlineData("Host: LOCALHOST:47321\r\nContent-Length: 1048577\r\n", Refus.Taille)]
    [InlineData("Host: 127.0.0.1:47321\r\nAuthorization: Bearer cpl_abd\r\n", Refus.Jeton)]
    [InlineData("Host: 127.0.0.1:47321\r\n", Refus.Jeton)]
    [InlineData("Host: 127.0.0.1:47321\r\nAuthorization: Bearer cpl_abc\r\nContent-Length: 1048576\r\n", Refus.Aucun)]
    public void Controler_dans_son_ordre(string entetes, Refus attendu) =>
        Assert.Equal(attendu, Controler(Lire($"POST /dire HTTP/1.1\r\n{entetes}\r\n")!, Port, Jeton));

    /// <summary>
    /// /dire trims its text. Any method under /api/ becomes an Espace route carrying its full
    /// target, query included.
    /// </summary>
    [Fact]
    public void Router_chaque_route()
    {
        Assert.IsType<Route.Etat>(Router(Tete("GET", "/etat"), ""));
        Assert.Equal(new Route.Action("cacher"), Router(Tete("POST", "/action"), """{"action":"cacher"}"""));
        Assert.Equal(new Route.Dire("bonjour"), Router(Tete("POST", "/dire"), """{"texte":"  bonjour "}"""));
        Assert.Equal(new Route.Espace("PATCH", "/api/taches/3?x=1"), Router(Tete("PATCH", "/api/taches/3?x=1"), ""));
    }

    /// <summary>
    /// A wrong method gives 405, a bad or empty body gives 400, and an unknown path gives 404. The
    /// 403 targets are ones Router keeps out of the pass-through, including spellings through
    /// percent-escapes, dot segments, capital letters or a backslash.
    /// </summary>
    [Theory]
    [InlineData("POST", "/etat", "", 405)]
    [InlineData("GET", "/action", "", 405)]
    [InlineData("GET", "/dire", "", 405)]
    [InlineData("POST", "/action", """{"action":"effacer"}""", 400)]
    [InlineData("POST", "/action", "pas du json", 400)]
    [InlineData("POST", "/dire", """{"texte":"   "}""", 400)]
    [InlineData("POST", "/dire", """{"texte":3}""", 400)]
    [InlineData("GET", "/api/securite/jetons", "", 403)]
    [InlineData("POST", "/api/connexion", "", 403)]
    [InlineData("POST", "/api/connexion/code", "", 403)]
    [InlineData("GET", "/api/../etat", "", 403)]
    [InlineData("GET", "/api/%73ecurite/jetons", "", 403)]
    [InlineData("GET", "/api/Securite/jetons", "", 403)]
    [InlineData("GET", "/api/%2E%2e/etat", "", 403)]
    [InlineData("GET", "/api/%2e/securite", "", 403)]
    [InlineData("GET", "/api/.\\securite", "", 403)]
    [InlineData("GET", "/autre", "", 404)]
    public void Router_refuse(string methode, string cible, string corps, int statut) =>
        Assert.Equal(statut, Assert.IsType<Route.Erreur>(Router(Tete(methode, cible), corps)).Statut);

    /// <summary>
    /// One character over TexteMax turns a /dire body into an error route.
    /// </summary>
    [Fact]
    public void Router_dire_tenu_a_TexteMax() =>
        Assert.IsType<Route.Erreur>(Router(Tete("POST", "/dire"), $$"""{"texte":"{{new string('a', TexteMax + 1)}}"}"""));

    /// <summary>
    /// The reason phrase follows the status, and the JSON error puts message before code.
    /// Content-Length counts UTF-8 bytes, which here differs from the character count because of
    /// the accented letter.
    /// </summary>
    [Fact]
    public void Reponse_compte_les_octets()
    {
        var texte = Encoding.UTF8.GetString(Reponse(403, Erreur("refus", "hôte refusé")));
        Assert.StartsWith("HTTP/1.1 403 Forbidden\r\n", texte);
        var corps = """{"message":"hôte refusé","code":"refus"}""";
        Assert.EndsWith("\r\n\r\n" + corps, texte);
        Assert.Contains($"Content-Length: {Encoding.UTF8.GetByteCount(corps)}\r\n", texte);
    }
}
