using System.Runtime.InteropServices;
using Elleza.Core;
using Elleza.Core.Coque;
using Elleza.Core.Services;
using Elleza.Natif;
using Elleza.Services;
using Microsoft.Win32;
using Commande = Elleza.Core.Services.ZoneNotification.Commande;

namespace Elleza;

/// <summary>L'icône de la zone de notification, son menu et les raccourcis globaux.</summary>
public sealed partial class Coque
{
    /// <summary>La clé des programmes lancés à l'ouverture de session de l'utilisateur.</summary>
    private const string CleDemarrage = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ClasseZone = "Elleza.Zone";

    /// <summary>Gardée ici : Windows rappelle la procédure tant que la fenêtre vit.</summary>
    private Win32.WndProc? _procedure;
    private nint _fenetreZone;
    private nint _icone;
    private uint _barreCreee;

    /// <summary>Vrai si Elleza démarre avec Windows.</summary>
    private static bool DemarrageActif
    {
        get
        {
            using var cle = Registry.CurrentUser.OpenSubKey(CleDemarrage);
            return cle?.GetValue("Elleza") is not null;
        }
    }

    /// <summary>Démarrer avec Windows, dans la zone de notification (--cache), ou ne plus le faire.</summary>
    private static void Demarrage(bool actif)
    {
        using var cle = Registry.CurrentUser.CreateSubKey(CleDemarrage);
        if (actif) cle.SetValue("Elleza", $"\"{Environment.ProcessPath}\" --cache");
        else cle.DeleteValue("Elleza", false);
    }

    /// <summary>
    /// La fenêtre des messages de la coque, l'icône et les raccourcis. La fenêtre est de premier niveau
    /// et jamais montrée : une fenêtre HWND_MESSAGE ne recevrait pas « TaskbarCreated », qui est diffusé.
    /// </summary>
    private void DemarrerZone()
    {
        // Le démarrage avec Windows est mis une fois ; le choix de l'utilisateur tient ensuite.
        if (!_reglages.DemarrageRegle)
        {
            Demarrage(true);
            _reglages.DemarrageRegle = true;
            Enregistrer();
        }

        _procedure = Procedure;
        var classe = new Win32.WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<Win32.WNDCLASSEX>(),
            lpfnWndProc = _procedure,
            hInstance = Win32.GetModuleHandle(null),
            lpszClassName = ClasseZone,
        };
        Win32.RegisterClassEx(ref classe);
        _fenetreZone = Win32.CreateWindowEx(0, ClasseZone, "Elleza", 0, 0, 0, 0, 0, 0, 0, classe.hInstance, 0);
        _barreCreee = Win32.RegisterWindowMessage("TaskbarCreated");
        _icone = Win32.LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "Elleza.ico"),
            Win32.IMAGE_ICON, 0, 0, Win32.LR_LOADFROMFILE | Win32.LR_DEFAULTSIZE);
        PoserIcone(Win32.NIM_ADD);

        foreach (var r in ZoneNotification.Raccourcis)
            if (!Win32.RegisterHotKey(_fenetreZone, r.Identifiant, r.Mods, r.Vk))
                Journal.Ecrire("raccourci déjà pris : " + r.Accel);
    }

    /// <summary>Ajoute l'icône (NIM_ADD, en version 4), ou met son infobulle à jour (NIM_MODIFY).</summary>
    private void PoserIcone(uint message)
    {
        var donnees = Donnees();
        donnees.uFlags = Win32.NIF_MESSAGE | Win32.NIF_ICON | Win32.NIF_TIP | Win32.NIF_SHOWTIP;
        donnees.uCallbackMessage = ZoneNotification.MessageRappel;
        donnees.hIcon = _icone;
        donnees.szTip = ZoneNotification.Infobulle($"Elleza · {_serveur.Host}");
        donnees.uVersion = Win32.NOTIFYICON_VERSION_4;
        if (!Win32.Shell_NotifyIcon(message, ref donnees)) return;
        if (message == Win32.NIM_ADD)
        {
            Win32.Shell_NotifyIcon(Win32.NIM_SETVERSION, ref donnees);
            IconePresente = true;
        }
    }

    /// <summary>Ce qui désigne notre icône : la fenêtre et l'identifiant.</summary>
    private Win32.NOTIFYICONDATA Donnees() => new()
    {
        cbSize = Marshal.SizeOf<Win32.NOTIFYICONDATA>(),
        hWnd = _fenetreZone,
        uID = ZoneNotification.Identifiant,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    private nint Procedure(nint hwnd, uint message, nint wParam, nint lParam)
    {
        try
        {
            if (message == ZoneNotification.MessageRappel) SurRappel(wParam, lParam);
            else if (message == Win32.WM_HOTKEY) Commander(ZoneNotification.CommandeDuRaccourci(wParam));
            else if (message == _barreCreee && _barreCreee != 0) PoserIcone(Win32.NIM_ADD);
        }
        catch (Exception e)
        {
            Journal.Ecrire("zone de notification", e);
        }
        return Win32.DefWindowProc(hwnd, message, wParam, lParam);
    }

    private void SurRappel(nint wParam, nint lParam)
    {
        switch (ZoneNotification.Lire(lParam))
        {
            case ZoneNotification.Geste.Ouvrir:
                _principale?.Montrer();
                break;
            case ZoneNotification.Geste.Menu:
                var (x, y) = ZoneNotification.Point(wParam);
                Commander(ZoneNotification.CommandeDe(Menu(x, y)));
                break;
        }
    }

    /// <summary>Le menu de l'icône, ouvert au point donné ; rend l'identifiant choisi, 0 sinon.</summary>
    private int Menu(int x, int y)
    {
        var menu = Win32.CreatePopupMenu();
        try
        {
            var demarrage = DemarrageActif;
            foreach (var (commande, cle) in ZoneNotification.Menu)
            {
                if (cle is null)
                {
                    Win32.AppendMenu(menu, Win32.MF_SEPARATOR, 0, null);
                    continue;
                }
                var drapeaux = Win32.MF_STRING;
                if (commande == ZoneNotification.Cochable && demarrage) drapeaux |= Win32.MF_CHECKED;
                if (commande == ZoneNotification.Optionnelle && _misesAJour?.VersionPrete is null) drapeaux |= Win32.MF_GRAYED;
                Win32.AppendMenu(menu, drapeaux, (int)commande, ZoneNotification.Libelle(commande, Textes.T(cle)));
            }
            Win32.SetMenuDefaultItem(menu, (uint)ZoneNotification.ParDefaut, 0);
            // Au premier plan, sinon le menu ne se ferme pas d'un clic ailleurs.
            Win32.SetForegroundWindow(_fenetreZone);
            var choix = Win32.TrackPopupMenuEx(menu, Win32.TPM_RETURNCMD | Win32.TPM_RIGHTBUTTON, x, y, _fenetreZone, 0);
            Win32.PostMessage(_fenetreZone, Win32.WM_NULL, 0, 0);
            return choix;
        }
        finally
        {
            Win32.DestroyMenu(menu);
        }
    }

    /// <summary>Une commande du menu ou d'un raccourci.</summary>
    private void Commander(Commande commande)
    {
        switch (commande)
        {
            case Commande.Ouvrir:
                _principale?.Montrer();
                break;
            case Commande.Assistant:
                _assistant?.Montrer();
                break;
            case Commande.BasculerAssistant:
                _assistant?.Basculer();
                break;
            case Commande.Appel:
                Agir(new ActionBureau("appel"));
                break;
            case Commande.Nouvelle:
                Agir(new ActionBureau("nouvelle"));
                break;
            case Commande.Demarrage:
                Demarrage(!DemarrageActif);
                break;
            case Commande.ChangerEspace:
                _principale?.Montrer();
                _principale?.Aller(Navigation.Recherche);
                break;
            case Commande.BrancherIa:
                _principale?.Montrer();
                _principale?.EnvoyerQuandPrete(MessageFenetre.Action("brancher"));
                break;
            case Commande.MettreAJour:
                _misesAJour?.Installer(MiseAJour.Relance.Fenetre);
                break;
            case Commande.Quitter:
                App.Courante.Quitter();
                break;
        }
    }

    /// <summary>L'icône retirée, les raccourcis rendus.</summary>
    private void FermerZone()
    {
        if (_fenetreZone == 0) return;
        foreach (var r in ZoneNotification.Raccourcis) Win32.UnregisterHotKey(_fenetreZone, r.Identifiant);
        var donnees = Donnees();
        Win32.Shell_NotifyIcon(Win32.NIM_DELETE, ref donnees);
        IconePresente = false;
        Win32.DestroyIcon(_icone);
        Win32.DestroyWindow(_fenetreZone);
        _fenetreZone = 0;
    }
}
