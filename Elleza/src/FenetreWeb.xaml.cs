using System.Runtime.InteropServices;
using Elleza.Core.Coque;
using Elleza.Natif;
using Elleza.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using Windows.Networking.Connectivity;
using Windows.UI;
using WinRT.Interop;

namespace Elleza;

/// <summary>
/// Une fenêtre Elleza : un cadre WinUI autour d'une <see cref="Microsoft.UI.Xaml.Controls.WebView2"/>, sans
/// chrome de navigateur. L'assistant est une fenêtre de ce type, toujours au premier plan.
/// </summary>
public sealed partial class FenetreWeb
{
    /// <summary>Hauteur de la barre du titre.</summary>
    public const int HauteurBarre = 32;

    /// <summary>Ce que le menu d'une WebView2 ferait sans nous : on l'enlève.</summary>
    private static readonly HashSet<string> HorsMenu = ["inspectElement", "showDevTools", "saveAs", "share", "print", "webCapture", "saveImageAs"];

    /// <summary>Les erreurs de navigation qui valent « hors ligne ».</summary>
    private static readonly CoreWebView2WebErrorStatus[] Injoignable =
    [
        CoreWebView2WebErrorStatus.ConnectionAborted,
        CoreWebView2WebErrorStatus.ConnectionReset,
        CoreWebView2WebErrorStatus.Disconnected,
        CoreWebView2WebErrorStatus.CannotConnect,
        CoreWebView2WebErrorStatus.HostNameNotResolved,
        CoreWebView2WebErrorStatus.Timeout,
        CoreWebView2WebErrorStatus.ServerUnreachable,
    ];

    /// <summary>
    /// Window settings shared with the rest of the app; the placement is read from it at start and
    /// written back by GarderPlace.
    /// </summary>
    private readonly ReglagesCoque _reglages;
    private readonly Action _enregistrer;
    private readonly DispatcherQueueTimer _minuteurPlace;
    private readonly DispatcherQueueTimer _minuteurReessai;
    private CoreWebView2? _web;
    private Uri? _derniere;
    private bool _horsLigne;
    private bool _charge;
    /// <summary>
    /// Until DemarrerAsync supplies the server, the same-app checks and the offline fallback
    /// compare against Navigation.Recherche.
    /// </summary>
    private Func<Uri> _serveur = () => Navigation.Recherche;

    public FenetreWeb(string nom, ReglagesCoque reglages, Action enregistrer)
    {
        // InitializeComponent must come first: BarreTitre, Racine, Vue and Attente are used
        // further down in the constructor.
        InitializeComponent();
        Nom = nom;
        _reglages = reglages;
        _enregistrer = enregistrer;
        // Hwnd is taken here because Placer, AuPremierPlan and Montrer use it with Win32 calls.
        Hwnd = WindowNative.GetWindowHandle(this);
        Title = Assistant ? "Assistant · Elleza" : "Elleza";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Elleza.ico"));

        // Le contenu occupe la barre du titre : seule la bande BarreTitre sert à déplacer la fenêtre.
        ExtendsContentIntoTitleBar = true;
        BarreTitre.Height = HauteurBarre;
        SetTitleBar(BarreTitre);
        // Standard height keeps the system caption buttons in line with the 32 px BarreTitre
        // strip.
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;

        if (AppWindow.Presenter is OverlappedPresenter presentation)
        {
            presentation.PreferredMinimumWidth = Assistant ? 340 : 480;
            presentation.PreferredMinimumHeight = Assistant ? 420 : 520;
            if (Assistant)
            {
                // The assistant floats above other windows and has no minimize or maximize button,
                // so it can only be shown or hidden.
                presentation.IsAlwaysOnTop = true;
                presentation.IsMinimizable = false;
                presentation.IsMaximizable = false;
            }
        }

        if (Assistant)
        {
            // Left out of Alt+Tab and the taskbar switchers; it is reached through Basculer
            // instead.
            AppWindow.IsShownInSwitchers = false;
        }

        // Theme and placement are applied before the first Show, so the window never appears with
        // the default colors or size.
        AppliquerTheme(reglages.Clair);
        Placer();

        // La place de la fenêtre est enregistrée une fois le déplacement ou le redimensionnement fini.
        _minuteurPlace = DispatcherQueue.CreateTimer();
        _minuteurPlace.Interval = TimeSpan.FromMilliseconds(600);
        // One-shot debounce: each move or resize restarts the 600 ms timer, so a drag is saved
        // once, 600 ms after the last change.
        _minuteurPlace.IsRepeating = false;
        _minuteurPlace.Tick += (_, _) => GarderPlace();
        AppWindow.Changed += (_, e) =>
        {
            if (e.DidPositionChange || e.DidSizeChange)
            {
                _minuteurPlace.Start();
            }
        };

        _minuteurReessai = DispatcherQueue.CreateTimer();
        // The retry timer repeats by default. Reessayer stops it, and MontrerHorsLigne starts it
        // again if the next try fails too.
        _minuteurReessai.Interval = TimeSpan.FromSeconds(15);
        _minuteurReessai.Tick += (_, _) => Reessayer();

        // Le réseau revient : la page d'hors ligne n'attend pas le prochain essai.
        NetworkInformation.NetworkStatusChanged += _ => DispatcherQueue.TryEnqueue(() =>
        {
            if (_horsLigne)
            {
                Reessayer();
            }
        });

        // Fermer cache la fenêtre au lieu de quitter (l'assistant toujours, les autres selon l'application).
        AppWindow.Closing += (_, e) =>
        {
            // When the app is really quitting, closing goes ahead normally.
            if (App.Courante?.Quitte ?? false)
            {
                return;
            }

            // An ordinary window closes only when the app does not ask to keep it. The assistant
            // is always hidden instead.
            if (!Assistant && App.Courante?.GarderALaFermeture() != true)
            {
                return;
            }

            e.Cancel = true;
            Cacher();
        };
        Closed += (_, _) =>
        {
            // Closing a normal window ends the app; the assistant's Closed never triggers Quitter.
            if (!Assistant)
            {
                App.Courante?.Quitter(false);
            }
        };
    }

    /// <summary>Le nom de la fenêtre ; « assistant » désigne l'assistant.</summary>
    public string Nom { get; }

    public bool Assistant => Nom == "assistant";

    /// <summary>HWND de la fenêtre WinUI.</summary>
    public nint Hwnd { get; }

    /// <summary>
    /// True once the current document has posted Pret. It is reset at every navigation start, in
    /// SurDepart.
    /// </summary>
    public bool Pret { get; private set; }

    /// <summary>L'adresse du document affiché par la vue ; <c>null</c> tant que le moteur web n'est pas démarré.</summary>
    public Uri? Adresse
    {
        // Source may be empty or relative before the first navigation, so it is parsed rather than
        // returned as is.
        get => _web is { } w && Uri.TryCreate(w.Source, UriKind.Absolute, out var u) ? u : null;
    }

    public bool Affichee => AppWindow.IsVisible;

    /// <summary>Visible <b>et</b> devant le reste : c'est ça que la bascule doit lire (visible mais derrière une
    /// autre application, le raccourci doit la ramener au premier plan et non la cacher).</summary>
    public bool AuPremierPlan => Affichee && Win32.GetForegroundWindow() == Hwnd;

    /// <summary>
    /// Les cookies d'une adresse, au format de l'en-tête <c>Cookie</c> d'une requête HTTP. Chaîne vide tant que
    /// le moteur web n'est pas démarré.
    /// </summary>
    public async Task<string> CookiesAsync(Uri adresse)
    {
        if (_web is null)
        {
            return "";
        }

        // Cookies are joined as "a=1; b=2", the format of the Cookie request header.
        var cookies = await _web.CookieManager.GetCookiesAsync(adresse.AbsoluteUri);
        return string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
    }

    /// <summary>
    /// Vrai si la vue joue un son, ou si la page se déclare occupée par <c>window.__ellezaEcoute</c>.
    /// Faux si le moteur web n'est pas démarré ou si le script échoue.
    /// </summary>
    public async Task<bool> OccupeeAsync()
    {
        if (_web is null)
        {
            return false;
        }

        if (_web.IsDocumentPlayingAudio)
        {
            return true;
        }

        try
        {
            // The script returns JSON text, so the check is against the literal "true". The !!
            // makes an undefined function count as false.
            var json = await _web.ExecuteScriptAsync("!!(window.__ellezaEcoute && window.__ellezaEcoute())");
            return json == "true";
        }
        catch (Exception)
        {
            // Any script failure, such as a document being replaced, counts as not busy.
            return false;
        }
    }

    /// <summary>Une page de l'application émet un message.</summary>
    public event Action<FenetreWeb, MessagePage>? Message;

    /// <summary>Chargement réussi d'une adresse de l'application.</summary>
    public event Action<FenetreWeb, Uri>? Arrivee;

    /// <summary>
    /// Une notification web est demandée. <c>true</c> au retour : l'application l'a rendue elle-même et celle de
    /// WebView2 n'est pas montrée.
    /// </summary>
    public event Func<CoreWebView2Notification, bool>? Notification;

    /// <summary>
    /// Installe le cadre web : l'environnement WebView2, les garde-fous (rester sur l'application, pas de nouvelle
    /// fenêtre, menu contextuel réduit), l'autorisation des notifications, puis le premier chargement.
    /// </summary>
    /// <param name="avant">Appelé une fois les évènements branchés, avant le premier chargement.</param>
    public async Task DemarrerAsync(CoreWebView2Environment environnement, Uri depart, Func<Uri> serveur, string pont, Func<CoreWebView2, Task>? avant = null)
    {
        // Set before the engine starts, so navigations from the first load onward are checked
        // against the real server.
        _serveur = serveur;
        await Vue.EnsureCoreWebView2Async(environnement);
        var web = _web = Vue.CoreWebView2;
        var r = web.Settings;

        // DevTools are on only when ELLEZA_DEBOGAGE is set and not empty.
        r.AreDevToolsEnabled = Environment.GetEnvironmentVariable("ELLEZA_DEBOGAGE") is { Length: > 0 };
        r.IsStatusBarEnabled = false;
        r.IsSwipeNavigationEnabled = false;
        r.IsZoomControlEnabled = true;
        // The built-in error page is off so unreachable errors can be shown with MontrerHorsLigne
        // instead.
        r.IsBuiltInErrorPageEnabled = false;
        r.IsPasswordAutosaveEnabled = true;
        r.IsGeneralAutofillEnabled = true;

        // Les pages reconnaissent la coque à son agent utilisateur.
        r.UserAgent = $"{r.UserAgent} EllezaBureau/{Version} EllezaWindows/{Version}";

        // Le pont des pages : posté à chaque nouveau document, avant tout script de la page.
        await web.AddScriptToExecuteOnDocumentCreatedAsync(pont);

        web.NavigationStarting += SurDepart;
        web.NavigationCompleted += SurArrivee;

        // La page demande un nouvel onglet : on l'ouvre dans le navigateur par défaut.
        web.NewWindowRequested += (_, e) =>
        {
            // Always Handled, so no WebView2 pop-up window ever opens, even for an address that
            // cannot be parsed.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u))
            {
                OuvrirAuDehors(u);
            }
        };
        web.WebMessageReceived += SurMessage;
        web.PermissionRequested += SurPermission;

        web.ContextMenuRequested += (_, e) =>
        {
            // ToList copies the matches first, so items are not removed from the collection while
            // it is being enumerated.
            foreach (var item in e.MenuItems.Where(i => HorsMenu.Contains(i.Name)).ToList())
            {
                e.MenuItems.Remove(item);
            }

            // Pas de séparateur qui traîne en bas du menu.
            while (e.MenuItems.Count > 0 && e.MenuItems[^1].Kind == CoreWebView2ContextMenuItemKind.Separator)
            {
                e.MenuItems.RemoveAt(e.MenuItems.Count - 1);
            }

            // Un menu vide ne s'ouvre pas.
            if (e.MenuItems.Count == 0)
            {
                e.Handled = true;
            }
        };
        web.DocumentTitleChanged += (_, _) =>
        {
            // The assistant keeps its fixed title, and the offline page's title never replaces the
            // site's title.
            if (!Assistant && !_horsLigne && !string.IsNullOrWhiteSpace(web.DocumentTitle))
            {
                Title = web.DocumentTitle;
            }
        };
        web.NotificationReceived += (_, e) =>
        {
            Journal.Trace($"notification reçue ({Nom}) : " + e.Notification.Tag);
            // Only an explicit true hides WebView2's own notification. No subscriber, or false,
            // leaves it shown.
            if (Notification?.Invoke(e.Notification) == true)
            {
                e.Handled = true;
            }
        };

        // Le processus de rendu peut tomber (pilote graphique, mémoire) : on recharge, sinon la fenêtre reste
        // blanche pour de bon.
        web.ProcessFailed += (_, e) =>
        {
            Journal.Ecrire($"web view ({Nom}) : processus {e.ProcessFailedKind}, {e.Reason}");
            // Only render-process failures trigger a reload. Other kinds of failure are logged
            // only.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                web.Reload();
            }
        };

        try
        {
            await web.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Notifications, Navigation.Origine(serveur()).AbsoluteUri.TrimEnd('/'), CoreWebView2PermissionState.Allow);
        }
        catch (Exception ex)
        {
            Journal.Ecrire("permission des notifications", ex);
        }

        // The avant hook runs after all handlers are attached and before the first navigation, so
        // it sees every event of the first load.
        await (avant?.Invoke(web) ?? Task.CompletedTask);
        Aller(depart);
    }

    /// <summary>
    /// Messages held until the next Pret or the next successful load, at most 10 each (see Garder).
    /// </summary>
    private readonly Queue<string> _apresPret = new(), _apresChargement = new();

    private static string Version => typeof(FenetreWeb).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>Charge une adresse dans la fenêtre ; sans effet tant que le moteur web n'est pas démarré.</summary>
    public void Aller(Uri adresse)
    {
        if (_web is null)
        {
            return;
        }

        // _derniere records the target before loading, so an offline retry goes back to the
        // address that was asked for.
        _derniere = adresse;
        _web.Navigate(adresse.AbsoluteUri);
    }

    /// <summary>Recharge la page affichée.</summary>
    public void Recharger()
    {
        _web?.Reload();
    }

    // ---------------- navigation ----------------

    private void SurDepart(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u))
        {
            // An address that is not absolute is cancelled outright; it is neither loaded nor
            // opened outside.
            e.Cancel = true;
            return;
        }

        // Reste dans l'application : tout ce qui en sort part dans le navigateur par défaut.
        if (!Navigation.DansLAppli(u, _serveur()))
        {
            e.Cancel = true;
            OuvrirAuDehors(u);
            return;
        }

        // Un nouveau document : les messages attendent de nouveau la page.
        Pret = false;
        // Both flags reset, so later sends wait for the new document instead of going to the one
        // being left.
        _charge = false;
    }

    private void SurArrivee(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs r)
    {
        // Any completion hides the splash, whether it succeeded or failed.
        if (Accueil.Visibility == Visibility.Visible)
        {
            // Le premier chargement terminé, l'accueil s'efface.
            Accueil.Visibility = Visibility.Collapsed;
            Attente.IsActive = false;
        }

        var adresse = Adresse;
        if (r.IsSuccess)
        {
            // Une page sans adresse réelle (la page d'hors ligne, le blanc) ne fait pas sortir de l'hors ligne.
            if (adresse is null || adresse.Scheme is "about" or "data")
            {
                return;
            }

            _horsLigne = false;
            _minuteurReessai.Stop();
            _derniere = adresse;

            _charge = true;
            // Queued messages are posted before Arrivee, so they reach the page ahead of anything
            // Arrivee sends.
            while (_apresChargement.TryDequeue(out var m))
            {
                sender.PostWebMessageAsJson(m);
            }

            Arrivee?.Invoke(this, adresse);
            return;
        }

        // Other errors, such as a cancelled navigation, leave the current page as it is, with no
        // offline page.
        if (!Injoignable.Contains(r.WebErrorStatus))
        {
            return;
        }

        Journal.Trace($"hors ligne ({Nom}) : {r.WebErrorStatus}");
        MontrerHorsLigne();
    }

    // ---------------- messages ----------------

    private void SurMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var depuis))
        {
            return;
        }

        var message = MessagePage.Lire(e.WebMessageAsJson);
        if (message is null)
        {
            return;
        }

        // La page d'hors ligne n'a qu'un message : le bouton « Réessayer ».
        if (depuis.Scheme is "about" or "data")
        {
            if (message is MessagePage.Reessayer)
            {
                Reessayer();
            }

            return;
        }

        // Seules les pages de l'application sont écoutées.
        bool appli = Navigation.DeElleza(depuis) || Navigation.MemeOrigine(depuis, _serveur());
        if (!appli)
        {
            return;
        }

        if (message is MessagePage.Pret)
        {
            Pret = true;
            // Held messages are flushed in the order they were queued, before subscribers see
            // Pret.
            while (_apresPret.TryDequeue(out var j))
            {
                sender.PostWebMessageAsJson(j);
            }
        }

        // Pret is also passed on to Message subscribers.
        Message?.Invoke(this, message);
    }

    /// <summary>
    /// Sent with no waiting: it is lost if the page is not listening yet, and does nothing before
    /// start-up.
    /// </summary>
    public void Envoyer(string json) => _web?.PostWebMessageAsJson(json);

    /// <summary>Envoie tout de suite si la page a dit <c>Pret</c>, sinon au prochain <c>Pret</c> ; au-delà de
    /// dix messages en attente, les plus vieux s'effacent.</summary>
    public void EnvoyerQuandPrete(string json)
    {
        if (Pret && _web is not null)
        {
            _web.PostWebMessageAsJson(json);
            return;
        }

        Garder(_apresPret, json);
    }

    /// <summary>Envoie tout de suite si la page est chargée, sinon au prochain chargement réussi : voir <see cref="_charge"/>.</summary>
    public void EnvoyerQuandChargee(string json)
    {
        if (_charge && _web is not null)
        {
            _web.PostWebMessageAsJson(json);
            return;
        }

        Garder(_apresChargement, json);
    }

    private static void Garder(Queue<string> file, string json)
    {
        file.Enqueue(json);
        // Keeps the 10 newest messages: an 11th one pushes out the oldest.
        while (file.Count > 10)
        {
            file.Dequeue();
        }
    }

    // ---------------- permissions ----------------

    private void SurPermission(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Micro, notifications et lecture du presse-papiers, pour les pages de l'application seulement.
        var zone = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && (Navigation.DeElleza(u) || Navigation.MemeOrigine(u, _serveur()));
        // Anything else, or any request from outside the app, is denied. SavesInProfile keeps that
        // answer for later requests.
        e.State = zone && e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Notifications or CoreWebView2PermissionKind.ClipboardRead
            ? CoreWebView2PermissionState.Allow
            : CoreWebView2PermissionState.Deny;
        e.SavesInProfile = true;
    }

    // ---------------- au dehors ----------------

    /// <summary>Ouvre une adresse dans le navigateur par défaut, si elle peut l'être.</summary>
    public static void OuvrirAuDehors(Uri adresse)
    {
        if (!Navigation.OuvrableAuDehors(adresse))
        {
            return;
        }

        // Un test d'interface n'ouvre rien : il laisse la trace de ce qu'il aurait ouvert.
        if (EssaiUi.Actif)
        {
            Journal.Ecrire("au dehors : " + adresse.AbsoluteUri);
            return;
        }

        try
        {
            // UseShellExecute lets Windows open the URL with the default browser. A launch failure
            // is logged, not thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adresse.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Journal.Ecrire("au dehors", ex);
        }
    }
}
