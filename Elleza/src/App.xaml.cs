using System;
using System.CodeDom.Compiler;
using Elleza.Elleza_XamlTypeInfo;
using System.Diagnostics;
using System.Linq;
using Elleza.Core.Services;
using Elleza.Services;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.ApplicationModel.Resources;
using Textes = Elleza.Core.Textes;
using Microsoft.UI.Xaml;

// Pour en savoir plus sur le modèle d'élément Application vierge, consultez la page https://go.microsoft.com/fwlink/?LinkId=402347&clcid=0x409

namespace Elleza;

/// <summary>
/// Cœur de l'application et son cycle de vie.
/// </summary>
public partial class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    /// <summary>
    /// Instance unique qui coordonne toute l'application.
    /// </summary>
    public static App Courante { get; private set; } = null!;

    /// <summary>
    /// File du thread graphique, partagée entre la fenêtre, la barre et le nuage.
    /// </summary>
    public static DispatcherQueue Ui { get; private set; } = null!;

    /// <summary>
    /// Évite à <see cref="Quitter(bool)"/> de passer deux fois.
    /// </summary>
    public bool Quitte { get; private set; }

    public App()
    {
        // Set first so code run during InitializeComponent can already reach the instance.
        Courante = this;
        InitializeComponent();
        // Une exception d'interface non rattrapée tuerait tout le bureau d'un coup.
        UnhandledException += (_, e) =>
        {
            Journal.Ecrire("exception", e.Exception);
            e.Handled = true;
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Journal.Trace("lancement");
        // Captured before building the shell, which receives this queue, and before any redirected
        // activation can enqueue onto it.
        Ui = DispatcherQueue.GetForCurrentThread();

        // Les textes de la bibliothèque se résolvent via les ressources de l'application.
        var ressources = new ResourceLoader();
        // Library keys use dots while resource paths use slashes, so "a.b" is looked up as "a/b".
        Textes.Brancher(cle => ressources.GetString(cle.Replace('.', '/')));

        Protocole.Enregistrer();

        // Skips the first argument, which is the executable path, and keeps only what the launch
        // asked for.
        var action = ActionsBureau.Lire(Environment.GetCommandLineArgs().Skip(1));
        _coque = new Coque(Ui);
        // Not awaited so OnLaunched returns at once; failures are caught and logged inside
        // DemarrerAsync, which then quits.
        _ = DemarrerAsync(action);
    }

    private Coque? _coque;

    /// <summary>
    /// Démarre la coque à l'arrière-plan : le lancement reste instantané, et un échec de
    /// démarrage est journalisé puis ferme l'application.
    /// </summary>
    private async System.Threading.Tasks.Task DemarrerAsync(ActionBureau action)
    {
        try
        {
            await _coque!.DemarrerAsync(action);
        }
        catch (Exception e)
        {
            Journal.Ecrire("démarrage", e);
            Quitter(false);
        }
    }

    /// <summary>
    /// Décide si une fermeture garde le bureau en tâche de fond ou le termine.
    /// </summary>
    public bool GarderALaFermeture()
        => ZoneNotification.CacherALaFermeture(Quitte, _coque?.IconePresente ?? false);

    /// <summary>
    /// Met fin au bureau pour de bon, ferme la coque puis l'application.
    /// </summary>
    public void Quitter(bool fenetreFermee = false)
    {
        // Quitting can be reached from a startup failure and from user actions; the flag makes the
        // second call do nothing.
        if (Quitte) return;
        Quitte = true;
        Journal.Trace("quitter");
        // Closes the shell before Exit so the tray icon is removed while the process is still
        // alive.
        _coque?.Fermer();
        Exit();
    }

    /// <summary>
    /// Reçoit un lancement redirigé par une autre instance.
    /// </summary>
    public void SurActivationRedirigee(Microsoft.Windows.AppLifecycle.AppActivationArguments e)
    {
        var action = ActionsBureau.Depuis(e);
        // Runs on the UI thread because redirected activations arrive on another thread; if the
        // shell is not built yet, the action is dropped.
        Ui.TryEnqueue(() => _coque?.Agir(action));
    }
}
