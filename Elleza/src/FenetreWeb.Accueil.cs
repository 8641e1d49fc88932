using System.Net;
using System.Text.Json;
using Elleza.Core.Coque;
using Elleza.Natif;
using Elleza.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Windows.Networking.Connectivity;
using Windows.UI;
using WinRT.Interop;
using Colors = Microsoft.UI.Colors;

namespace Elleza;

/// <summary>La page d'hors ligne, la présence, le thème et la place de la fenêtre.</summary>
public partial class FenetreWeb
{
    // ---------------- hors ligne ----------------

    /// <summary>Sert une page de l'application au lieu de la page d'erreur de WebView2 : on y explique qu'on
    /// patiente, et le minuteur retente de lui-même.</summary>
    private void MontrerHorsLigne()
    {
        if (_web is null)
        {
            return;
        }

        _horsLigne = true;

        // Les couleurs suivent le mode, comme le fond de la fenêtre (AppliquerTheme).
        var site = WebUtility.HtmlEncode((_derniere ?? _serveur()).Host);
        string fond, texte, attenue, lien;
        // These values mirror AppliquerTheme: #0b1018 is 11,16,24 and #dfe6ef is 223,230,239, so
        // the page matches the window behind it.
        if (!_reglages.Clair)
        {
            fond = "#0b1018";
            texte = "#e8eef6";
            attenue = "#93a1b3";
            lien = "#8db4de";
        }

        else
        {
            fond = "#dfe6ef";
            texte = "#14202e";
            attenue = "#4c5a6b";
            lien = "#2c5d94";
        }

        _web.NavigateToString(
            $$"""
            <!doctype html><html lang="fr"><head><meta charset="utf-8"><title>Elleza</title><style>
            html,body{height:100%;margin:0}body{display:grid;place-items:center;background:{{fond}};color:{{texte}};
            font:15px/1.5 'Segoe UI Variable Text','Segoe UI',system-ui,sans-serif;-webkit-user-select:none;user-select:none}
            main{max-width:420px;padding:32px;text-align:center}h1{font-size:20px;font-weight:600;margin:0 0 8px}
            p{margin:0 0 22px;color:{{attenue}}}button{font:inherit;font-weight:600;border:0;border-radius:999px;padding:10px 22px;
            background:{{lien}};color:{{fond}};cursor:pointer}</style></head><body><main>
            <h1>Elleza ne joint pas {{site}}</h1><p>La connexion est coupée ou le serveur ne répond pas. Nouvel essai automatique dans quelques secondes.</p>
            <button onclick="chrome.webview.postMessage({type:'reessayer'})">Réessayer</button></main></body></html>
            """);
        _minuteurReessai.Start();
    }

    /// <summary>Le bouton « Réessayer » de la page d'hors ligne, le minuteur et le retour du réseau.</summary>
    private void Reessayer()
    {
        // Ignored when not offline, so a network change or a stale tick does not reload a working
        // page.
        if (!_horsLigne)
        {
            return;
        }

        _minuteurReessai.Stop();
        // If no address was ever loaded, the server address is tried instead.
        Aller(_derniere ?? _serveur());
    }

    // ---------------- présence ----------------

    /// <summary>Montre la fenêtre au premier plan ; le moteur web reprend sa mémoire normale.</summary>
    public void Montrer()
    {
        if (_web is not null)
        {
            _web.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
        }

        // Un test d'interface la montre sans l'activer ni la mettre au premier plan.
        if (EssaiUi.Actif)
        {
            AppWindow.Show(activateWindow: false);
            return;
        }

        AppWindow.Show();

        // Une fenêtre réduite ne reprend pas sa taille par Show / Activate : il faut la restaurer explicitement.
        if (Win32.IsIconic(Hwnd))
        {
            // SW_RESTORE brings a minimized window back to its earlier size before it is
            // activated.
            Win32.ShowWindow(Hwnd, Win32.SW_RESTORE);
        }

        Activate();
        // Activate alone may only flash the taskbar, so SetForegroundWindow is also called.
        Win32.SetForegroundWindow(Hwnd);
    }

    /// <summary>Disparaît du bureau sans quitter ; le moteur web passe en mémoire réduite.</summary>
    public void Cacher()
    {
        AppWindow.Hide();
        if (_web is not null)
        {
            _web.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
        }
    }

    /// <summary>Cache la fenêtre si elle est au premier plan, la montre sinon.</summary>
    public void Basculer()
    {
        if (AuPremierPlan)
        {
            Cacher();
        }

        else
        {
            Montrer();
        }
    }

    // ---------------- thème ----------------

    /// <summary>Fond de la fenêtre et de la vue, anneau d'attente et boutons système de la barre du titre, selon
    /// le mode clair ou sombre.</summary>
    public void AppliquerTheme(bool clair)
    {
        // These match the offline page colors, so there is no flash of another color between page
        // loads.
        var fond = clair ? Color.FromArgb(255, 223, 230, 239) : Color.FromArgb(255, 11, 16, 24);
        Racine.Background = new SolidColorBrush(fond);
        Vue.DefaultBackgroundColor = fond;

        var glyphes = clair ? Color.FromArgb(255, 20, 32, 46) : Colors.White;
        Attente.Foreground = new SolidColorBrush(clair ? Color.FromArgb(255, 44, 93, 148) : Color.FromArgb(255, 141, 180, 222));
        var barre = AppWindow.TitleBar;
        barre.ButtonBackgroundColor = barre.ButtonInactiveBackgroundColor = Colors.Transparent;
        barre.ButtonForegroundColor = barre.ButtonHoverForegroundColor = barre.ButtonPressedForegroundColor = glyphes;
        // Alpha 153 is 60%, which dims the caption glyphs while the window is inactive.
        barre.ButtonInactiveForegroundColor = Color.FromArgb(153, glyphes.R, glyphes.G, glyphes.B);
        barre.ButtonHoverBackgroundColor = clair ? Color.FromArgb(20, 0, 0, 0) : Color.FromArgb(31, 255, 255, 255);
        barre.ButtonPressedBackgroundColor = clair ? Color.FromArgb(36, 0, 0, 0) : Color.FromArgb(46, 255, 255, 255);
    }

    // ---------------- position ----------------

    /// <summary>Reprend la place enregistrée si elle tient sur un écran. Sinon la fenêtre se centre en
    /// 1360 x 880 (à 100 %), bornée par l'écran de travail, et l'assistant se pose en bas à droite.</summary>
    private void Placer()
    {
        // 96 DPI is 100% scaling; at 144 DPI the factor is 1.5, so 1360 becomes 2040 px. A zero
        // reading falls back to 1.
        var dpi = Win32.GetDpiForWindow(Hwnd) / 96.0;
        if (dpi <= 0)
        {
            dpi = 1;
        }

        // Un essai d'interface se place hors de l'écran visible.
        if (EssaiUi.Actif)
        {
            // At x = -4000 the window sits off the visible screen, while it still has a real,
            // scaled size.
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                -4000,
                80,
                (int)((Assistant ? 420 : 1320) * dpi),
                (int)((Assistant ? 680 : 860) * dpi)));
            return;
        }

        if (_reglages.Place(Nom) is { } place && Tient(place.X, place.Y, place.Largeur, place.Hauteur))
        {
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(place.X, place.Y, place.Largeur, place.Hauteur));
            return;
        }

        var ecran = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;

        // L'assistant se pose en bas à droite de l'écran de travail.
        if (Assistant)
        {
            var largeur = (int)(420 * dpi);
            // The height is capped to leave room at the edges. At 1.5 it is 1020 px, or less on a
            // short work area.
            var hauteur = Math.Min((int)(680 * dpi), ecran.Height - (int)(40 * dpi));
            var marge = (int)(20 * dpi);
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                ecran.X + ecran.Width - largeur - marge,
                ecran.Y + ecran.Height - hauteur - marge,
                largeur,
                hauteur));
            return;
        }

        // Centrée, l'écran de travail moins 40 px au plus.
        var largeur2 = Math.Min((int)(1360 * dpi), ecran.Width - 40);
        var hauteur2 = Math.Min((int)(880 * dpi), ecran.Height - 40);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            ecran.X + (ecran.Width - largeur2) / 2,
            ecran.Y + (ecran.Height - hauteur2) / 2,
            largeur2,
            hauteur2));
    }

    /// <summary>Vrai si la place tient sur l'un des écrans : une place enregistrée sur un écran débranché est
    /// abandonnée au lieu de tomber en dehors.</summary>
    private static bool Tient(int x, int y, int largeur, int hauteur)
    {
        foreach (var ecran in DisplayArea.FindAll())
        {
            var t = ecran.WorkArea;
            // The top-left may stick out by up to 40 px, but at least a 160x120 area must lie on
            // the screen, and the size may exceed it by 80 px at most.
            if (x >= t.X - 40 && y >= t.Y - 40 && x + 160 <= t.X + t.Width && y + 120 <= t.Y + t.Height && largeur <= t.Width + 80 && hauteur <= t.Height + 80)
            {
                return true;
            }
        }

        return false;
    }

    private void GarderPlace()
    {
        // Un essai d'interface n'enregistre pas sa place ; une fenêtre cachée, réduite ou agrandie non plus.
        if (EssaiUi.Actif || !AppWindow.IsVisible || AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Restored })
        {
            return;
        }

        var p = AppWindow.Position;
        var t = AppWindow.Size;
        _reglages.Garder(Nom, p.X, p.Y, t.Width, t.Height);
        // Settings are written to disk at every save, so the last placement survives a crash.
        _enregistrer();
    }
}
