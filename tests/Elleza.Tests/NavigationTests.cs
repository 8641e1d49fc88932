/*
 * Checks Navigation's address rules with table-driven xUnit cases. They cover which URIs count as
 * inside the app, given the local server origin, and which hosts count as a school space. They
 * also cover how the start address is chosen, where the assistant window points, and which schemes
 * may be handed to the system. Each case pairs an input with the expected verdict.
 */
using Elleza.Core.Coque;

namespace Elleza.Tests;

public class NavigationTests
{
    /// <summary>
    /// Origin of the local server passed to DansLAppli. Only this exact host and port qualify: the
    /// same page on port 5001 is outside.
    /// </summary>
    private static readonly Uri Local = new("http://127.0.0.1:5000/");

    /// <summary>
    /// about: and data: pages stay inside. So does https on elleza.si or one of its subdomains.
    /// Plain http, a non-default port, or a host that merely ends in "elleza.si" without a dot
    /// before it falls outside.
    /// </summary>
    [Theory]
    [InlineData("about:blank", true)]
    [InlineData("data:text/html,x", true)]
    [InlineData("http://127.0.0.1:5000/page", true)]
    [InlineData("http://127.0.0.1:5001/page", false)]
    [InlineData("https://ecole.elleza.si/a", true)]
    [InlineData("https://elleza.si/", true)]
    [InlineData("http://ecole.elleza.si/", false)]
    [InlineData("https://ecole.elleza.si:8443/", false)]
    [InlineData("https://evilelleza.si/", false)]
    [InlineData("https://exemple.org/", false)]
    public void DansLAppli_garde_l_application_et_le_serveur(string adresse, bool dedans) =>
        Assert.Equal(dedans, Navigation.DansLAppli(new Uri(adresse), Local));

    /// <summary>
    /// A space is https with exactly one subdomain label in front of elleza.si, compared
    /// case-insensitively. compte and www are excluded, as are the bare domain and two-label hosts.
    /// </summary>
    [Theory]
    [InlineData("https://ecole.elleza.si/", true)]
    [InlineData("https://ECOLE.elleza.si/x", true)]
    [InlineData("https://compte.elleza.si/", false)]
    [InlineData("https://www.elleza.si/", false)]
    [InlineData("https://elleza.si/", false)]
    [InlineData("https://a.b.elleza.si/", false)]
    [InlineData("http://ecole.elleza.si/", false)]
    public void EstEspace_un_seul_sous_domaine_en_https(string adresse, bool espace) =>
        Assert.Equal(espace, Navigation.EstEspace(new Uri(adresse)));

    /// <summary>
    /// The cases trace the order of choice. A forced absolute http(s) address is reduced to its
    /// origin. Otherwise the remembered address is reduced to its origin when it is local or a
    /// space. Anything else, including relative or empty input, falls back to the compte space
    /// page.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:5000/chemin?x=1", "https://ecole.elleza.si/", "http://localhost:5000/")]
    [InlineData("ftp://hote/", "https://ecole.elleza.si/x", "https://ecole.elleza.si/")]
    [InlineData(null, "http://127.0.0.1:8080/a", "http://127.0.0.1:8080/")]
    [InlineData(null, "https://exemple.org/", "https://compte.elleza.si/espace")]
    [InlineData("relatif", "", "https://compte.elleza.si/espace")]
    public void Depart_force_puis_retenu_puis_recherche(string? force, string retenu, string attendu) =>
        Assert.Equal(attendu, Navigation.Depart(force, retenu).AbsoluteUri);

    /// <summary>
    /// Path and query of the server address are dropped; only its origin is kept, followed by the
    /// assistant query and fragment.
    /// </summary>
    [Fact]
    public void Assistant_sur_l_origine_du_serveur() =>
        Assert.Equal("https://ecole.elleza.si/?fenetre=assistant#/assistant",
            Navigation.Assistant(new Uri("https://ecole.elleza.si/tache/3?x=1")).AbsoluteUri);

    /// <summary>
    /// Among these, mailto and tel may be opened outside; file and javascript are refused.
    /// </summary>
    [Theory]
    [InlineData("mailto:a@b.c", true)]
    [InlineData("tel:+33100", true)]
    [InlineData("file:///c:/x", false)]
    [InlineData("javascript:alert(1)", false)]
    public void OuvrableAuDehors_quatre_schemas(string adresse, bool ouvrable) =>
        Assert.Equal(ouvrable, Navigation.OuvrableAuDehors(new Uri(adresse)));
}
