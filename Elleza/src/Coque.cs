using System.Text.Json;
using Elleza.Core.Assistants;
using Elleza.Core.Coque;
using Elleza.Core.Services;
using Elleza.Services;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;

namespace Elleza;

/// <summary>
/// La coque : les réglages, le serveur, la fenêtre principale et l'assistant, les messages de leurs
/// pages, les actions du bureau et les mises à jour.
/// </summary>
public sealed partial class Coque
{
    /// <summary>
    /// Le pont des pages : la page poste les messages que MessagePage lit et reçoit ceux que
    /// MessageFenetre écrit.
    /// </summary>
    private const string Pont = """
        window.elleza = {
          envoyer: m => window.chrome.webview.postMessage(m),
          ecouter: f => window.chrome.webview.addEventListener('message', e => f(e.data)),
        };
        """;

    private readonly DispatcherQueue _ui;
    private readonly string _fichier = Path.Combine(Chemins.Dossier, "reglages.json");
    private readonly ReglagesCoque _reglages;
    private Uri _serveur;
    private FenetreWeb? _principale;
    private FenetreWeb? _assistant;
    private MisesAJour? _misesAJour;
    private ServeurLocal? _local;

    public Coque(DispatcherQueue ui)
    {
        _ui = ui;
        _reglages = ReglagesCoque.Charger(_fichier);
        _serveur = Navigation.Depart(Environment.GetEnvironmentVariable("ELLEZA_SERVEUR"), _reglages.Serveur ?? "");
    }

    /// <summary>Vrai une fois l'icône posée dans la zone de notification.</summary>
    public bool IconePresente { get; private set; }

    private void Enregistrer()
    {
        try { _reglages.Enregistrer(_fichier); }
        catch (Exception e) { Journal.Ecrire("réglages", e); }
    }

    public async Task DemarrerAsync(ActionBureau action)
    {
        var environnement = await CoreWebView2Environment.CreateWithOptionsAsync(
            null, Path.Combine(Chemins.Dossier, "WebView2"), new CoreWebView2EnvironmentOptions());
        _principale = new FenetreWeb("principale", _reglages, Enregistrer);
        _assistant = new FenetreWeb("assistant", _reglages, Enregistrer);
        _principale.Arrivee += SurArrivee;
        _principale.Message += SurMessage;
        _assistant.Message += SurMessage;
        // Une vue WebView2 peut attendre que sa fenêtre soit chargée, donc montrée : l'action du lancement
        // n'attend pas les vues, ce qu'elle leur envoie patiente dans leurs files.
        var vues = Task.WhenAll(
            _principale.DemarrerAsync(environnement, _serveur, () => _serveur, Pont),
            _assistant.DemarrerAsync(environnement, Navigation.Assistant(_serveur), () => _serveur, Pont));

        _misesAJour = MisesAJour.Creer(_ui, _reglages, Enregistrer, AuReposAsync, () => App.Courante.Quitter());
        DemarrerZone();
        _local = new ServeurLocal(() => _serveur, u => SurUiAsync(() => _principale.CookiesAsync(u)),
            route => SurUiAsync(() => Task.FromResult(Repondre(route))));
        _local.Demarrer();
        Agir(action);
        await vues;
    }

    /// <summary>Au repos : aucune fenêtre au premier plan, et aucune occupée.</summary>
    private async Task<bool> AuReposAsync() =>
        _principale is { } p && _assistant is { } a && !p.AuPremierPlan && !a.AuPremierPlan
        && !await p.OccupeeAsync() && !await a.OccupeeAsync();

    /// <summary>La fenêtre principale arrive sur un espace ou un serveur local : il devient le serveur.</summary>
    private void SurArrivee(FenetreWeb fenetre, Uri adresse)
    {
        if (!(Navigation.EstEspace(adresse) || adresse.IsLoopback) || Navigation.MemeOrigine(adresse, _serveur))
            return;
        _serveur = Navigation.Origine(adresse);
        _reglages.Serveur = _serveur.AbsoluteUri;
        Enregistrer();
        _assistant?.Aller(Navigation.Assistant(_serveur));
        if (IconePresente) PoserIcone(Natif.Win32.NIM_MODIFY);
    }

    private void SurMessage(FenetreWeb fenetre, MessagePage message)
    {
        switch (message)
        {
            case MessagePage.Principale:
                _principale?.Montrer();
                break;
            case MessagePage.Reessayer:
                fenetre.Recharger();
                break;
            case MessagePage.Montrer m:
                _principale?.Montrer();
                _principale?.EnvoyerQuandPrete(MessageFenetre.Montrer(m.Adresse!, m.Tache!));
                break;
            case MessagePage.Ecran e when fenetre == _principale:
                _assistant?.EnvoyerQuandPrete(MessageFenetre.Ecran(e.Texte));
                break;
            case MessagePage.Ouvrir o:
                FenetreWeb.OuvrirAuDehors(o.Adresse);
                break;
            case MessagePage.Theme t:
                _reglages.Clair = t.Clair;
                Enregistrer();
                _principale?.AppliquerTheme(t.Clair);
                _assistant?.AppliquerTheme(t.Clair);
                break;
            case MessagePage.Assistants a:
                fenetre.Envoyer(MessageFenetre.Reponse(a.Id, ClientsIa.Tous.Select(c => new
                {
                    cle = c.Cle,
                    nom = c.Nom,
                    branche = a.Adresse is not null && DeclarationsIa.Poste.Branche(c.Client, a.Adresse),
                }).ToList()));
                break;
            case MessagePage.Brancher b:
                _ = BrancherAsync(fenetre, b);
                break;
        }
    }

    /// <summary>Branche un client IA à l'adresse d'un assistant de ce serveur, et dit à la page ce qu'il en est.</summary>
    private async Task BrancherAsync(FenetreWeb fenetre, MessagePage.Brancher b)
    {
        object reponse;
        if (!ClientsIa.AdresseAdmise(b.Adresse, _serveur))
            reponse = new { ok = false, erreur = "adresse refusée : " + b.Adresse.AbsoluteUri };
        else
        {
            try
            {
                await DeclarationsIa.Poste.BrancherAsync(b.Client, b.Adresse, b.Jeton);
                reponse = new { ok = true };
            }
            catch (Exception e)
            {
                Journal.Ecrire("brancher " + ClientsIa.Cle(b.Client), e);
                reponse = new { ok = false, erreur = e.Message };
            }
        }
        fenetre.Envoyer(MessageFenetre.Reponse(b.Id, reponse));
    }

    /// <summary>Fait ce qu'une action du bureau demande.</summary>
    public void Agir(ActionBureau action)
    {
        switch (action.Effet)
        {
            case EffetBureau.Montrer:
                _principale?.Montrer();
                break;
            case EffetBureau.NouvelleTache:
                _principale?.Montrer();
                _principale?.EnvoyerQuandPrete(MessageFenetre.Action("nouvelle"));
                break;
            case EffetBureau.Assistant:
                _assistant?.Montrer();
                _assistant?.EnvoyerQuandPrete(MessageFenetre.Action(action.Nom, action.Texte));
                break;
            case EffetBureau.Retour:
                _principale?.Montrer();
                _principale?.EnvoyerQuandChargee(MessageFenetre.Url(action.Texte!));
                break;
        }
    }

    /// <summary>Ce que la coque répond à l'API locale : l'état, une action, un texte dit à l'assistant.</summary>
    private (int Statut, string Json) Repondre(ApiLocale.Route route)
    {
        switch (route)
        {
            case ApiLocale.Route.Etat:
                return (200, JsonSerializer.Serialize(new
                {
                    version = typeof(Coque).Assembly.GetName().Version?.ToString(3),
                    serveur = _serveur.AbsoluteUri,
                    principale = _principale?.Affichee ?? false,
                    assistant = _assistant?.Affichee ?? false,
                    miseAJour = _misesAJour?.VersionPrete,
                }));
            case ApiLocale.Route.Action { Nom: "assistant" }:
                _assistant?.Montrer();
                break;
            case ApiLocale.Route.Action { Nom: "cacher" }:
                _principale?.Cacher();
                _assistant?.Cacher();
                break;
            case ApiLocale.Route.Action a:
                Agir(new ActionBureau(a.Nom));
                break;
            case ApiLocale.Route.Dire d:
                Agir(new ActionBureau("dire", d.Texte));
                break;
        }
        return (200, """{"ok":true}""");
    }

    /// <summary>Fait tourner une tâche sur le fil de l'interface et en rend le résultat.</summary>
    private Task<T> SurUiAsync<T>(Func<Task<T>> tache)
    {
        var fin = new TaskCompletionSource<T>();
        if (!_ui.TryEnqueue(async () =>
            {
                try { fin.SetResult(await tache()); }
                catch (Exception e) { fin.SetException(e); }
            }))
            fin.SetException(new InvalidOperationException("le fil de l'interface est arrêté"));
        return fin.Task;
    }

    public void Fermer()
    {
        _local?.Dispose();
        _misesAJour?.Dispose();
        FermerZone();
    }
}
