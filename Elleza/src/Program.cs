using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Elleza.Natif;
using Elleza.Services;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Elleza;

public static class Program
{
    // Identifiant d'instance (AUMID du processus et clé de l'instance unique).
    public const string Identifiant = "si.elleza.bureau";

    /// <summary>
    /// The STA thread is what WinUI and the COM-pumping wait in Rediriger rely on.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Mode MCP : on court-circuite toute l'initialisation WinUI.
        if (args.Length > 0 && args[0] == "mcp")
            return LancementMcp.Executer();

        // Must run before any WinRT call below.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Win32.SetCurrentProcessExplicitAppUserModelID(Identifiant);
        Journal.Trace("main");
        // Instance unique : un 2ᵉ lancement est redirigé vers l'instance déjà ouverte.
        // Instance isolée en essai.
        var principale = AppInstance.FindOrRegisterForKey(Chemins.Isole
            ? "si.elleza.bureau.essai" : Identifiant);
        Journal.Trace("instance courante : " + principale.IsCurrent);
        if (!principale.IsCurrent)
        {
            // Redirection dans un fil dédié borné (10 s). En cas de timeout,
            // on sort quand même.
            Rediriger(AppInstance.GetCurrent().GetActivatedEventArgs(), principale);
            return 0;
        }
        // Activations arriving before App.Courante is set are dropped by the null check.
        principale.Activated += (_, e) => App.Courante?.SurActivationRedirigee(e);
        Application.Start(p =>
        {
            // Installed before App is built, so awaits inside App resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }

    private static void Rediriger(AppActivationArguments arguments, AppInstance cible)
    {
        // Le foreground est donné AVANT la redirection : à l'Activated,
        // l'instance primaire tient le droit de se mettre au premier plan.
        try { Win32.AllowSetForegroundWindow((int)cible.ProcessId); } catch (Exception) { }
        // Manual-reset event created unsignaled. Only the worker signals it, so the wait below
        // ends only through that signal.
        IntPtr fini = Win32.CreateEvent(IntPtr.Zero, true, false, null);
        Task.Run(() =>
        {
            try { cible.RedirectActivationToAsync(arguments).AsTask().Wait(TimeSpan.FromSeconds(10)); }
            catch (Exception) { }
            // Signaled outside the try, so a failed or timed-out redirection still releases the
            // wait, which itself has no timeout.
            Win32.SetEvent(fini);
        });
        // CoWaitForMultipleObjects, pas WaitHandle.WaitOne() : sur le thread STA, l'attente
        // pompe les appels COM pendant la redirection.
        Win32.CoWaitForMultipleObjects(0, uint.MaxValue, 1, new[] { fini }, out _);
        // Closed only after the wait returns, so the worker never signals a freed handle.
        Win32.CloseHandle(fini);
    }
}
