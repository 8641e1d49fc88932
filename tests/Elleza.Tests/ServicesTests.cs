/*
 * Table-driven tests of the desktop helpers. ActionBureau turns command-line arguments and elleza:
 * links into a named action with optional text, then an effect. ZoneNotification decodes tray
 * callbacks, menu and hotkey ids, labels and the hide-on-close choice. Textes looks text up
 * through a pluggable provider and reads .resw files. ReglagesCoque and Reglages round-trip
 * through JSON, and CoffreMemoire stores values per key.
 */
using Elleza.Core;
using Elleza.Core.Coque;
using Elleza.Core.Services;
using Commande = Elleza.Core.Services.ZoneNotification.Commande;
using Geste = Elleza.Core.Services.ZoneNotification.Geste;

namespace Elleza.Tests;

public class ActionBureauTests
{
    /// <summary>
    /// No arguments give no action, and a flag gives its lowercased name. Free words become the
    /// text of "dire", with blank ones dropped. An elleza link wins over other words, and an
    /// unknown link host falls back to "ouvrir". A securite link keeps the whole link as its text.
    /// </summary>
    [Theory]
    [InlineData(new string[0], null, null)]
    [InlineData(new[] { "--cache" }, "cache", null)]
    [InlineData(new[] { "--ecrire" }, "ecrire", null)]
    [InlineData(new[] { "--cache", "APPEL" }, "appel", null)]
    [InlineData(new[] { "ecrire", "bonjour" }, "dire", "ecrire bonjour")]
    [InlineData(new[] { "--autre", " ", "salut", "toi" }, "dire", "salut toi")]
    [InlineData(new[] { "bonjour", "elleza://nouvelle" }, "nouvelle", null)]
    [InlineData(new[] { "elleza:securite?code=1" }, "securite", "elleza:securite?code=1")]
    [InlineData(new[] { "elleza://inconnu" }, "ouvrir", null)]
    public void Lire_la_ligne_de_commande(string[] arguments, string? nom, string? texte) =>
        Assert.Equal(nom is null ? null : new ActionBureau(nom, texte), ActionBureau.Lire(arguments));

    /// <summary>
    /// 2500 characters come back as exactly 2000.
    /// </summary>
    [Fact]
    public void Lire_tient_le_texte_a_2000() =>
        Assert.Equal(2000, ActionBureau.Lire([new string('x', 2500)])!.Texte!.Length);

    /// <summary>
    /// Only the elleza scheme yields a link action; https gives null.
    /// </summary>
    [Fact]
    public void Lien_seulement_elleza() => Assert.Null(ActionBureau.Lien("https://ecole.elleza.si/"));

    /// <summary>
    /// Several names share an effect: ecrire, appel and dire all open the assistant, while
    /// connexion and securite both return.
    /// </summary>
    [Theory]
    [InlineData("ouvrir", EffetBureau.Montrer)]
    [InlineData("nouvelle", EffetBureau.NouvelleTache)]
    [InlineData("ecrire", EffetBureau.Assistant)]
    [InlineData("appel", EffetBureau.Assistant)]
    [InlineData("dire", EffetBureau.Assistant)]
    [InlineData("connexion", EffetBureau.Retour)]
    [InlineData("securite", EffetBureau.Retour)]
    [InlineData("cache", EffetBureau.Rien)]
    public void Effet(string nom, EffetBureau effet) => Assert.Equal(effet, new ActionBureau(nom).Effet);
}

public class ZoneNotificationTests
{
    /// <summary>
    /// The low 16 bits of lParam choose the gesture: 0x7B gives Menu, and 0x400 or 0x401 give
    /// Ouvrir. Another low word, or high word 2 instead of 1, gives Rien.
    /// </summary>
    [Theory]
    [InlineData(0x0001007BL, Geste.Menu)]
    [InlineData(0x00010400L, Geste.Ouvrir)]
    [InlineData(0x00010401L, Geste.Ouvrir)]
    [InlineData(0x00010200L, Geste.Rien)]
    [InlineData(0x0002007BL, Geste.Rien)]
    public void Lire_le_rappel(long lParam, Geste geste) => Assert.Equal(geste, ZoneNotification.Lire(lParam));

    /// <summary>
    /// Low word 0x0010 gives x = 16. High word 0xFFFF is read as a signed 16-bit value, giving y =
    /// -1.
    /// </summary>
    [Fact]
    public void Point_signe() => Assert.Equal((16, -1), ZoneNotification.Point(0xFFFF0010L));

    /// <summary>
    /// Only the listed menu ids map to commands; 0, 8 and 99 give Aucune.
    /// </summary>
    [Theory]
    [InlineData(3L, Commande.Quitter)]
    [InlineData(11L, Commande.BrancherIa)]
    [InlineData(0L, Commande.Aucune)]
    [InlineData(8L, Commande.Aucune)]
    [InlineData(99L, Commande.Aucune)]
    public void CommandeDe_seulement_le_menu(long id, Commande commande) => Assert.Equal(commande, ZoneNotification.CommandeDe(id));

    /// <summary>
    /// Hotkey ids have their own table, separate from menu ids: 3 means Nouvelle here but Quitter
    /// in the menu.
    /// </summary>
    [Theory]
    [InlineData(1L, Commande.BasculerAssistant)]
    [InlineData(3L, Commande.Nouvelle)]
    [InlineData(4L, Commande.Aucune)]
    public void CommandeDuRaccourci(long id, Commande commande) => Assert.Equal(commande, ZoneNotification.CommandeDuRaccourci(id));

    /// <summary>
    /// Assistant and Appel get a tab and their shortcut appended; Ouvrir keeps the bare label.
    /// </summary>
    [Theory]
    [InlineData(Commande.Assistant, "Assistant\tCtrl+Maj+Espace")]
    [InlineData(Commande.Appel, "Assistant\tCtrl+Maj+Alt+Espace")]
    [InlineData(Commande.Ouvrir, "Assistant")]
    public void Libelle_avec_son_raccourci(Commande commande, string libelle) =>
        Assert.Equal(libelle, ZoneNotification.Libelle(commande, "Assistant"));

    /// <summary>
    /// Closing hides the window only when not quitting and the tray icon exists.
    /// </summary>
    [Theory]
    [InlineData(false, true, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void CacherALaFermeture(bool quitter, bool icone, bool cacher) =>
        Assert.Equal(cacher, ZoneNotification.CacherALaFermeture(quitter, icone));

    /// <summary>
    /// Menu entries without a key are skipped; every other key must have non-empty text in the
    /// shipped Resources.resw.
    /// </summary>
    [Fact]
    public void Chaque_entree_du_menu_a_son_texte()
    {
        var textes = Textes.LireResw(Path.Combine(AppContext.BaseDirectory, "Resources.resw"));
        Assert.All(ZoneNotification.Menu.Where(m => m.Cle is not null), m => Assert.NotEmpty(textes[m.Cle!]));
    }

    [Fact]
    public void Infobulle_rognee()
    {
        // Leading spaces are trimmed and the rest is cut to 127 characters; null gives an empty
        // string.
        Assert.Equal(new string('a', 127), ZoneNotification.Infobulle("  " + new string('a', 200)));
        Assert.Equal("", ZoneNotification.Infobulle(null));
    }
}

public class TextesEtReglagesTests
{
    /// <summary>
    /// Textes holds its provider in static state, so the test restores a null provider at the end.
    /// A null or empty result, or a throwing provider, gives "[key]". N uses key_1 for a count of 1
    /// and key_n otherwise, with the count as {0} and extra arguments from {1}.
    /// </summary>
    [Fact]
    public void T_et_N_par_le_fournisseur()
    {
        Textes.Brancher(_ => null);
        Assert.Equal("[Titre]", Textes.T("Titre"));
        Textes.Brancher(cle => cle switch { "Vide" => "", "Jours_1" => "{0} jour", "Jours_n" => "{0} jours, {1}", _ => "« " + cle + " »" });
        Assert.Equal("« Titre »", Textes.T("Titre"));
        Assert.Equal("[Vide]", Textes.T("Vide"));
        Assert.Equal("1 jour", Textes.N("Jours", 1));
        Assert.Equal("3 jours, x", Textes.N("Jours", 3, "x"));
        Textes.Brancher(_ => throw new InvalidOperationException());
        Assert.Equal("[Titre]", Textes.T("Titre"));
        Textes.Brancher(_ => null);
    }

    /// <summary>
    /// resheader elements are ignored, and a data element without a value maps to "".
    /// </summary>
    [Fact]
    public void LireResw_nom_et_valeur()
    {
        var chemin = Path.GetTempFileName();
        File.WriteAllText(chemin, """<root><resheader name="x"><value>v</value></resheader><data name="A"><value>Un</value></data><data name="B"/></root>""");
        Assert.Equal(new Dictionary<string, string> { ["A"] = "Un", ["B"] = "" }, Textes.LireResw(chemin));
    }

    /// <summary>
    /// Garder stores x, y, width and height under a window name, and Place returns them after a
    /// save and load; an unknown name gives null. A corrupt file loads as defaults instead of
    /// throwing.
    /// </summary>
    [Fact]
    public void ReglagesCoque_enregistres_puis_charges()
    {
        var chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "reglages.json");
        var r = new ReglagesCoque { Serveur = "https://ecole.elleza.si/", Clair = true, MiseAJourTentee = "1.3.0" };
        r.Garder("principale", 10, 20, 800, 600);
        r.Enregistrer(chemin);
        var lu = ReglagesCoque.Charger(chemin);
        Assert.Equal(("https://ecole.elleza.si/", true, "1.3.0"), (lu.Serveur, lu.Clair, lu.MiseAJourTentee));
        Assert.Equal((10, 20, 800, 600), lu.Place("principale"));
        Assert.Null(lu.Place("assistant"));
        File.WriteAllText(chemin, "{abîmé");
        Assert.Null(ReglagesCoque.Charger(chemin).Serveur);
    }

    /// <summary>
    /// Null for all zeros, fewer than four numbers, or a negative height.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 0, 0, 0 })]
    [InlineData(new[] { 1, 2, 3 })]
    [InlineData(new[] { 1, 2, 300, -1 })]
    public void Place_refuse_une_place_vide(int[] place) =>
        Assert.Null(new ReglagesCoque { Fenetres = new() { ["p"] = place } }.Place("p"));

    /// <summary>
    /// A blank Appareil is replaced on load by a generated value starting with "bureau-windows-",
    /// and a corrupt file again loads as defaults.
    /// </summary>
    [Fact]
    public void Reglages_enregistres_puis_charges()
    {
        var chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "reglages.json");
        var r = new Reglages { Serveur = "https://ecole.elleza.si/", Theme = "clair" };
        r.Enregistrer(chemin);
        var lu = Reglages.Charger(chemin);
        Assert.Equal((r.Serveur, r.Theme, r.Appareil), (lu.Serveur, lu.Theme, lu.Appareil));
        File.WriteAllText(chemin, """{"appareil":" "}""");
        Assert.StartsWith("bureau-windows-", Reglages.Charger(chemin).Appareil);
        File.WriteAllText(chemin, "{abîmé");
        Assert.Null(Reglages.Charger(chemin).Serveur);
    }

    /// <summary>
    /// A second write to "a" replaces the first, and after Effacer a key reads as null.
    /// </summary>
    [Fact]
    public void CoffreMemoire_par_serveur()
    {
        var coffre = new CoffreMemoire();
        coffre.Ecrire("a", "1");
        coffre.Ecrire("a", "2");
        coffre.Ecrire("b", "3");
        coffre.Effacer("b");
        Assert.Equal(("2", null), (coffre.Lire("a"), coffre.Lire("b")));
    }
}
