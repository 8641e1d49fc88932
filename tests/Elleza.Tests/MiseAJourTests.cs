/*
 * Covers MiseAJour, which reads a published update description, decides whether to try it, checks
 * the downloaded installer and builds the installer's arguments. Publication builds that
 * description from a relative installer name, a 64-character upper-case hex digest and a size.
 * Each field can be replaced to test one refusal at a time, and an empty sha selects the default
 * digest.
 */
using System.Security.Cryptography;
using Elleza.Core.Coque;

namespace Elleza.Tests;

public class MiseAJourTests
{
    private static readonly string Empreinte = new('A', 64);

    private static string Publication(string installateur = "elleza-setup-1.3.0.exe", string sha = "", string taille = "61000000") =>
        $$"""{"version":"1.3.0+build.7","installateur":"{{installateur}}","sha256":"{{(sha == "" ? Empreinte : sha)}}","taille":{{taille}}}""";

    [Fact]
    public void Lire_une_publication()
    {
        // The build suffix is dropped from the version, and the relative installer name is
        // resolved against Source. The digest comes back in lower case.
        var p = MiseAJour.Lire(Publication(), MiseAJour.Source)!;
        Assert.Equal(new Version(1, 3, 0), p.Version);
        Assert.Equal("https://elleza.si/telechargements/elleza-setup-1.3.0.exe", p.Installateur.AbsoluteUri);
        Assert.Equal(new string('a', 64), p.Empreinte);
        Assert.Equal(61_000_000, p.Taille);
    }

    /// <summary>
    /// Refused cases: a digest that is not 64 hex characters, sizes of 999999 or 400000001 (while
    /// 1000000 and 61000000 pass), a size written as a string or with an exponent, and an installer
    /// on another host, over plain http, or with user info.
    /// </summary>
    [Theory]
    [InlineData("elleza-setup.exe", "abc", "61000000")]
    [InlineData("elleza-setup.exe", "", "999999")]
    [InlineData("elleza-setup.exe", "", "400000001")]
    [InlineData("elleza-setup.exe", "", "\"61000000\"")]
    [InlineData("elleza-setup.exe", "", "6.1e7")]
    [InlineData("https://exemple.org/setup.exe", "", "61000000")]
    [InlineData("http://elleza.si/setup.exe", "", "61000000")]
    [InlineData("https://moi@elleza.si/setup.exe", "", "61000000")]
    public void Lire_refuse(string installateur, string sha, string taille) =>
        Assert.Null(MiseAJour.Lire(Publication(installateur, sha, taille), MiseAJour.Source));

    /// <summary>
    /// Empty text, an array, a version given as a number, and non-JSON text all give null.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("[]")]
    [InlineData("{\"version\":2}")]
    [InlineData("pas du json")]
    public void Lire_refuse_ce_qui_n_est_pas_une_publication(string json) =>
        Assert.Null(MiseAJour.Lire(json, MiseAJour.Source));

    /// <summary>
    /// A subdomain of the source's domain is admitted, but not on another port. A loopback address
    /// is admitted only on the same port as a loopback source, and never when the source is not
    /// loopback.
    /// </summary>
    [Theory]
    [InlineData("https://cdn.elleza.si/x.exe", "https://elleza.si/w.json", true)]
    [InlineData("https://elleza.si:444/x.exe", "https://elleza.si/w.json", false)]
    [InlineData("http://127.0.0.1:8000/x.exe", "http://127.0.0.1:8000/w.json", true)]
    [InlineData("http://127.0.0.1:8001/x.exe", "http://127.0.0.1:8000/w.json", false)]
    [InlineData("http://127.0.0.1:8000/x.exe", "https://elleza.si/w.json", false)]
    public void AdresseAdmise_domaine_ou_bouclage(string adresse, string source, bool admise) =>
        Assert.Equal(admise, MiseAJour.AdresseAdmise(new Uri(adresse), new Uri(source)));

    /// <summary>
    /// The leading dotted numbers are kept and padded to three parts, and a suffix after a dash or
    /// space is dropped. A single number or empty text gives null.
    /// </summary>
    [Theory]
    [InlineData("1.4.0-beta", "1.4.0")]
    [InlineData(" 1.4 beta", "1.4.0")]
    [InlineData("2", null)]
    [InlineData("", null)]
    public void Normaliser_trois_etages(string texte, string? attendu) =>
        Assert.Equal(attendu, MiseAJour.Normaliser(texte)?.ToString());

    [Fact]
    public void ATenter_attend_24_heures_apres_un_echec()
    {
        var p = MiseAJour.Lire(Publication(), MiseAJour.Source)!;
        var dix = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        Assert.False(MiseAJour.ATenter(new Version(1, 3, 0, 4), p, null, null, dix));
        Assert.True(MiseAJour.ATenter(new Version(1, 2, 9), p, null, null, dix));
        Assert.True(MiseAJour.ATenter(new Version(1, 2, 9), p, "1.2.0", dix, dix));
        Assert.False(MiseAJour.ATenter(new Version(1, 2, 9), p, "1.3.0", dix, dix.AddHours(23.9)));
        Assert.True(MiseAJour.ATenter(new Version(1, 2, 9), p, "1.3.0", dix, dix.AddHours(24)));
    }

    /// <summary>
    /// Conforme needs both the exact byte count and a matching SHA-256 digest. A stream one byte
    /// short fails, and so does one changed byte at the right length. The digest is passed in upper
    /// case here and Lire lowers it, so the comparison does not depend on case.
    /// </summary>
    [Fact]
    public void Conforme_taille_et_empreinte()
    {
        var octets = new byte[1_000_000];
        var sha = Convert.ToHexString(SHA256.HashData(octets));
        var p = MiseAJour.Lire(Publication(sha: sha, taille: "1000000"), MiseAJour.Source)!;
        Assert.True(MiseAJour.Conforme(new MemoryStream(octets), p));
        Assert.False(MiseAJour.Conforme(new MemoryStream(new byte[999_999]), p));
        octets[0] = 1;
        Assert.False(MiseAJour.Conforme(new MemoryStream(octets), p));
    }

    /// <summary>
    /// Each case starts with /S, and two of them add a /relancer option naming how the program
    /// comes back.
    /// </summary>
    [Theory]
    [InlineData(MiseAJour.Relance.Aucune, "/S")]
    [InlineData(MiseAJour.Relance.Cachee, "/S /relancer=cache")]
    [InlineData(MiseAJour.Relance.Fenetre, "/S /relancer=fenetre")]
    public void Arguments_de_l_installateur(MiseAJour.Relance relance, string attendu) =>
        Assert.Equal(attendu, MiseAJour.Arguments(relance));
}
