namespace Elleza.Core.Services;

/// <summary>
/// La décision « que faire du clic » de la zone de notification, sans Windows.
/// </summary>
public static class ZoneNotification
{
    public const int Identifiant = 1;
    /// <summary>
    /// 0x8001 is WM_APP (0x8000) + 1, and it must match the callback message given when the icon is
    /// added.
    /// </summary>
    public const int MessageRappel = 0x8001;        // le rappel (WM_APP + 1)

    // Ce que Windows envoie au rappel.
    private const int WM_CONTEXTMENU = 0x007B;      // clavier (Maj+F10, Menu) et repli
    /// <summary>
    /// NIN_SELECT and NIN_KEYSELECT arrive only when the icon uses notification version 4. Under
    /// version 4 the low word of lParam holds the event and the high word holds the icon ID.
    /// </summary>
    private const int NIN_SELECT = 0x0400;          // clic officiel ; NIN_KEYSELECT pour Entrée
    private const int NIN_KEYSELECT = 0x0401;

    // RegisterHotKey : MOD_NOREPEAT pour que tenir la touche n'en déclenche qu'un.
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// The values are Windows virtual-key codes: 0x20 is the space bar and 0x4E is the letter N.
    /// </summary>
    private const uint VK_SPACE = 0x20, VK_N = 0x4E;

    /// <summary>Les commandes du menu et des raccourcis.</summary>
    public enum Commande { Aucune, Ouvrir, Assistant, Quitter, Appel, Nouvelle, Demarrage,
        ChangerEspace, BasculerAssistant, MettreAJour, Fermer, BrancherIa }

    /// <summary>Ce que le rappel demande : ouvrir, le menu, ou rien s'il n'est pas le nôtre.</summary>
    public enum Geste { Rien, Ouvrir, Menu }

    /// <summary>
    /// Le menu, dans son ordre. Une clé null est un séparateur.
    /// </summary>
    public static IReadOnlyList<(Commande Commande, string? Cle)> Menu { get; } = new (Commande, string?)[]
    {
        (Commande.Ouvrir, "Zone_Ouvrir"),
        (Commande.Assistant, "Zone_Assistant"),
        (Commande.Appel, "Zone_Appel"),
        (Commande.Nouvelle, "Zone_Nouvelle"),
        (Commande.Aucune, null),
        (Commande.Demarrage, "Zone_Demarrage"),
        (Commande.ChangerEspace, "Zone_ChangerEspace"),
        (Commande.BrancherIa, "Zone_BrancherIa"),
        (Commande.Aucune, null),
        (Commande.MettreAJour, "Zone_MettreAJour"),
        (Commande.Quitter, "Zone_Quitter"),
    };

    /// <summary>La commande par défaut du menu.</summary>
    public const Commande ParDefaut = Commande.Ouvrir;
    /// <summary>La commande qui se coche.</summary>
    public const Commande Cochable = Commande.Demarrage;
    /// <summary>La commande qui peut être grisée ; toute autre reste active.</summary>
    public const Commande Optionnelle = Commande.MettreAJour;

    /// <summary>
    /// Les raccourcis globaux ; l'identifiant est celui passé à RegisterHotKey.
    /// </summary>
    public static IReadOnlyList<(int Identifiant, Commande Commande, uint Mods, uint Vk, string Accel)> Raccourcis { get; } =
        new (int, Commande, uint, uint, string)[]
        {
            (1, Commande.BasculerAssistant, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, VK_SPACE, "Ctrl+Maj+Espace"),
            (2, Commande.Appel, MOD_CONTROL | MOD_SHIFT | MOD_ALT | MOD_NOREPEAT, VK_SPACE, "Ctrl+Maj+Alt+Espace"),
            (3, Commande.Nouvelle, MOD_CONTROL | MOD_SHIFT | MOD_ALT | MOD_NOREPEAT, VK_N, "Ctrl+Maj+Alt+N"),
        };

    /// <summary>Le libellé du menu, suivi de son raccourci s'il en a un.</summary>
    public static string? Libelle(Commande commande, string? texte)
    {
        // Assistant has no hotkey of its own, so its menu entry shows the BasculerAssistant
        // shortcut.
        var raccourci = Raccourcis.FirstOrDefault(r => r.Commande == commande
            || (commande == Commande.Assistant && r.Commande == Commande.BasculerAssistant));
        // When nothing matches, the result is a default tuple with Identifiant 0, so no hotkey ID
        // may be 0.
        return raccourci.Identifiant != 0 ? $"{texte}\t{raccourci.Accel}" : texte;
    }

    /// <summary>Le raccourci a-t-il une commande ? Hors liste : rien.</summary>
    public static Commande CommandeDuRaccourci(long id) =>
        Raccourcis.FirstOrDefault(r => r.Identifiant == id).Commande;

    /// <summary>Le geste du rappel, pour notre icône seulement.</summary>
    public static Geste Lire(long lParam)
    {
        // Example: lParam 0x0001007B gives event 0x7B (context menu) for icon 1, which returns
        // Menu.
        var geste = (int)(lParam & 0xFFFF);
        // Callbacks for any other icon ID are ignored.
        if ((int)((lParam >> 16) & 0xFFFF) != Identifiant) return Geste.Rien;
        return geste switch
        {
            WM_CONTEXTMENU => Geste.Menu,
            NIN_SELECT or NIN_KEYSELECT => Geste.Ouvrir,
            _ => Geste.Rien,
        };
    }

    /// <summary>Où le geste a eu lieu, d'après le wParam du rappel.</summary>
    public static (int X, int Y) Point(long wParam) =>
        ((int)(short)(wParam & 0xFFFF), (int)(short)((wParam >> 16) & 0xFFFF));

    /// <summary>L'identifiant rendu par le menu, en commande ; Aucune s'il n'est pas de nous.</summary>
    public static Commande CommandeDe(long identifiant) =>
        Menu.Any(m => m.Cle is not null && (int)m.Commande == identifiant) ? (Commande)identifiant : Commande.Aucune;

    /// <summary>
    /// Fermer la fenêtre la cache plutôt que de l'éteindre — sauf si on va vraiment s'en aller.
    /// Pas d'icône : on ferme comme avant, plutôt qu'une fenêtre invisible sans rien pour la rappeler.
    /// </summary>
    public static bool CacherALaFermeture(bool quitter, bool iconePresente) => !quitter && iconePresente;

    /// <summary>
    /// L'infobulle : au plus 127 caractères, rognée sans bruit.
    /// </summary>
    public const int LongueurInfobulle = 127;
    /// <summary>
    /// The 127-character limit leaves room for the terminating NUL in the 128-character tooltip
    /// field. A null input gives an empty tooltip.
    /// </summary>
    public static string Infobulle(string? texte)
    {
        var trait = (texte ?? "").Trim();
        return trait.Length > LongueurInfobulle ? trait[..LongueurInfobulle] : trait;
    }
}
