using Elleza.Core.Coque;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Publication = Elleza.Core.Coque.MiseAJour.Publication;

namespace Elleza.Services;

/// <summary>
/// Garde le bureau à jour sans rien demander à l'utilisateur.
///
/// Le manifeste publié est lu régulièrement. L'installateur n'est téléchargé et
/// gardé que si sa taille et son condensat sont ceux du manifeste. Il est lancé
/// quand la coque est au repos deux passages de suite, et la tentative est notée
/// dans les réglages pour ne pas être rejouée en boucle.
/// </summary>
public sealed class MisesAJour : IDisposable
{
    /// <summary>
    /// L'inscription de désinstallation Windows : son <c>InstallLocation</c> dit si
    /// cette copie est celle qui a été installée.
    /// </summary>
    private const string CleDesinstallation =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\si.elleza.bureau";

    private readonly ReglagesCoque _reglages;
    private readonly Action _enregistrer;
    private readonly Func<Task<bool>> _auRepos;
    private readonly Action _quitter;
    private readonly Uri _source;
    private readonly bool _essai;
    private readonly Version _installee;
    private readonly HttpClient _http;
    private readonly DispatcherQueueTimer _verification;
    private readonly DispatcherQueueTimer _attente;

    private bool _enCours;
    private bool _reposVu;
    private Publication? _prete;
    private string? _installateur;

    /// <summary>La version déjà téléchargée et en attente d'installation.</summary>
    public string? VersionPrete => _prete?.Version.ToString();

    private MisesAJour(
        DispatcherQueue ui,
        ReglagesCoque reglages,
        Action enregistrer,
        Func<Task<bool>> auRepos,
        Action quitter,
        Uri source,
        bool essai)
    {
        _reglages = reglages;
        _enregistrer = enregistrer;
        _auRepos = auRepos;
        _quitter = quitter;
        _source = source;
        _essai = essai;
        _installee = VersionInstallee();
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("Elleza-Windows", _installee.ToString()));

        _verification = ui.CreateTimer();
        // Un poste neuf ne doit pas attendre six heures avant sa première vérification.
        _verification.Interval = essai ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(90);
        _verification.Tick += (t, _) =>
        {
            // The first tick comes soon after start (90 s, or 3 s in test mode). Every later tick
            // comes after six hours.
            t.Stop();
            t.Interval = TimeSpan.FromHours(6);
            t.Start();
            // The task is discarded without being awaited. VerifierAsync catches network and file
            // errors itself, and _enCours stops runs from overlapping.
            _ = VerifierAsync();
        };

        _attente = ui.CreateTimer();
        _attente.Interval = essai ? TimeSpan.FromSeconds(3) : TimeSpan.FromMinutes(5);
        _attente.Tick += (_, _) => _ = InstallerSiReposAsync();
    }

    /// <summary>
    /// Vérifie, télécharge puis installe au prochain repos ; <c>null</c> sur une
    /// coque qui n'a pas à se mettre à jour (copie hors de l'installation, ou mode
    /// isolé / essai sans ELLEZA_MAJ).
    /// </summary>
    public static MisesAJour? Creer(
        DispatcherQueue ui,
        ReglagesCoque reglages,
        Action enregistrer,
        Func<Task<bool>> auRepos,
        Action quitter)
    {
        // ELLEZA_MAJ vers une adresse locale : source d'essai, vérifiée sans attendre.
        string? env = Environment.GetEnvironmentVariable("ELLEZA_MAJ");
        // Only a loopback address is accepted as a test source, so the variable cannot point the
        // updater at a remote host.
        Uri? essai =
            env is { Length: > 0 } && Uri.TryCreate(env, UriKind.Absolute, out Uri? u) && u.IsLoopback ? u : null;
        // Isolated or UI test mode turns updates off unless a loopback ELLEZA_MAJ is set. A
        // non-loopback or malformed value counts as unset.
        if (essai is null && (Chemins.Isole || EssaiUi.Actif)) return null;
        /* Une copie qui n'est pas l'installation ne se met pas à jour. */
        if (!Installee()) { Journal.Trace("mises à jour : copie hors de l'installation, pas de mise à jour"); return null; }
        MisesAJour s = new(ui, reglages, enregistrer, auRepos, quitter, essai ?? MiseAJour.Source, essai is not null);
        s._verification.Start();
        return s;
    }

    private static Version VersionInstallee() =>
        MiseAJour.Normaliser(Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
        ?? new Version(0, 0, 0);

    /// <summary>
    /// Vrai si le dossier de cette copie est celui de l'installation Windows.
    /// </summary>
    private static bool Installee()
    {
        try
        {
            using RegistryKey? cle = Registry.CurrentUser.OpenSubKey(CleDesinstallation);
            // If the uninstall key is missing or has an empty InstallLocation, this copy is
            // treated as not installed and never updates.
            if (cle?.GetValue("InstallLocation") is not string chemin || chemin.Length == 0) return false;
            // Trailing separators are removed on both sides, so "C:\App\" and "C:\App" compare as
            // equal, ignoring case.
            string installation = Path.GetFullPath(chemin).TrimEnd(Path.DirectorySeparatorChar);
            string ici = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(installation, ici, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task VerifierAsync()
    {
        // Once an installer is waiting, a check tick only tries to install; the manifest is not
        // read again until that installer is used.
        if (VersionPrete is not null)
        {
            await InstallerSiReposAsync();
            return;
        }
        // A check still running when the next tick fires would download the same file twice into
        // the same .part file.
        if (_enCours) return;
        _enCours = true;
        try
        {
            using HttpRequestMessage demande = new(HttpMethod.Get, _source)
            {
                Headers = { CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true } }
            };
            using HttpResponseMessage reponse = await _http.SendAsync(demande);
            if (!reponse.IsSuccessStatusCode)
            {
                Journal.Trace($"mises à jour : {(int)reponse.StatusCode} sur {_source}");
                return;
            }
            Publication? publication = MiseAJour.Lire(await reponse.Content.ReadAsStringAsync(), _source);
            if (publication is null)
            {
                Journal.Ecrire("mises à jour : windows.json illisible, ignoré");
                return;
            }
            if (!MiseAJour.ATenter(_installee, publication, _reglages.MiseAJourTentee,
                    _reglages.MiseAJourQuand, DateTimeOffset.UtcNow))
                return;

            string? chemin = await TelechargerAsync(publication);
            if (chemin is null) return;

            _prete = publication;
            _installateur = chemin;
            Journal.Ecrire($"mise à jour {publication.Version} prête");
            // The wait timer retries installing every five minutes until the app is idle. The call
            // below tries right away.
            _attente.Start();
            await InstallerSiReposAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            /* Pas de réseau : la vérification reviendra dans six heures. */
            Journal.Trace("mises à jour : " + e.Message);
        }
        finally { _enCours = false; }
    }

    /// <summary>
    /// L'installateur dans le dossier de données, sous son nom de version.
    /// <c>null</c> quand sa taille ou son condensat ne tombe pas juste.
    /// </summary>
    private async Task<string?> TelechargerAsync(Publication publication)
    {
        string dossier = Path.Combine(Chemins.Dossier, "maj");
        Directory.CreateDirectory(dossier);
        string chemin = Path.Combine(dossier, $"Elleza-Windows-Setup-{publication.Version}.exe");
        /* Les fichiers des autres versions ne servent plus : on ne les accumule pas.
         * Celui de cette version reste : s'il est déjà conforme, il n'est pas retéléchargé. */
        foreach (string f in Directory.EnumerateFiles(dossier).Where(f =>
                     !string.Equals(f, chemin, StringComparison.OrdinalIgnoreCase)))
        {
            try { File.Delete(f); }
            catch (IOException) { /* verrouillé : on le reprendra au prochain passage */ }
        }
        // A file for this version that already matches is used as it is, so a restart does not
        // download it again.
        if (File.Exists(chemin) && await ConformeAsync(chemin, publication)) return chemin;

        // The file is written under .part and renamed only after the check, so the final name only
        // ever holds an installer that matched.
        string partiel = chemin + ".part";
        using (HttpResponseMessage reponse = await _http.GetAsync(publication.Installateur, HttpCompletionOption.ResponseHeadersRead))
        {
            reponse.EnsureSuccessStatusCode();
            // A declared length that differs from the manifest size stops the download before the
            // body is read. A missing length is still caught by the size check after the download.
            if (reponse.Content.Headers.ContentLength is { } annoncee && annoncee != publication.Taille)
            {
                Journal.Ecrire($"mise à jour {publication.Version} : taille annoncée {annoncee}, attendue {publication.Taille}, ignorée");
                return null;
            }
            await using Stream source = await reponse.Content.ReadAsStreamAsync();
            await using FileStream fichier = File.Create(partiel);
            byte[] tampon = new byte[81920];
            long total = 0;
            int lu;
            while ((lu = await source.ReadAsync(tampon)) > 0)
            {
                total += lu;
                // Stopping at one chunk past the expected size keeps a bigger body from being
                // written to disk; the truncated file then fails the size and hash check below.
                if (total > publication.Taille) break; /* plus gros que prévu : contrôlé juste après */
                await fichier.WriteAsync(tampon.AsMemory(0, lu));
            }
        }
        if (!await ConformeAsync(partiel, publication))
        {
            Journal.Ecrire($"mise à jour {publication.Version} : le fichier téléchargé n'est pas celui publié, ignoré");
            File.Delete(partiel);
            return null;
        }
        // Overwrite is allowed because a leftover file under the final name that failed its check
        // would otherwise block the rename.
        File.Move(partiel, chemin, true);
        return chemin;
    }

    private static Task<bool> ConformeAsync(string chemin, Publication publication) =>
        Task.Run(() =>
        {
            using FileStream fichier = File.OpenRead(chemin);
            return MiseAJour.Conforme(fichier, publication);
        });

    private async Task InstallerSiReposAsync()
    {
        // The timer stops itself once nothing is waiting, for example after Installer has taken
        // the publication.
        if (_prete is null) { _attente.Stop(); return; }
        if (!await _auRepos())
        {
            /* Pas au repos : on attend le prochain passage. */
            _reposVu = false;
            return;
        }
        /* Le repos doit se voir deux passages de suite avant d'installer,
         * sauf en essai. */
        if (!_reposVu && !_essai) { _reposVu = true; return; }
        Installer(MiseAJour.Relance.Cachee);
    }

    /// <summary>
    /// Lance l'installateur téléchargé après un dernier contrôle de son condensat,
    /// et note la tentative dans les réglages. Avec une relance, la coque se ferme
    /// ensuite pour laisser la place à l'installateur.
    /// </summary>
    public bool Installer(MiseAJour.Relance relance)
    {
        Publication? p = _prete;
        if (p is null || _installateur is not { } chemin) return false;
        // _prete is cleared before any check, so a failed or refused install is not retried.
        // VersionPrete becomes null, and the next check reads the manifest again.
        _prete = null;
        _attente.Stop();
        try
        {
            // The hash is checked again just before launch because the file sat in the data folder
            // between download and install, for five minutes or more.
            using (FileStream fichier = File.OpenRead(chemin))
                if (!MiseAJour.Conforme(fichier, p))
                {
                    Journal.Ecrire($"mise à jour {p.Version} : l'installateur a changé depuis son contrôle, rien d'installé");
                    return false;
                }
            // The attempt is saved before the installer starts, because _quitter closes the app
            // right after. ATenter later uses this version and time so the same version is not
            // retried in a loop.
            _reglages.MiseAJourTentee = p.Version.ToString();
            _reglages.MiseAJourQuand = DateTimeOffset.UtcNow;
            _enregistrer();
            Journal.Ecrire($"mise à jour {p.Version} : installation ({relance})");

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(chemin, MiseAJour.Arguments(relance))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(chemin)!
            });
            // With Relance.Aucune the installer runs alongside the app, which keeps running;
            // otherwise the app closes so the installer can restart it.
            if (relance != MiseAJour.Relance.Aucune) _quitter();
            return true;
        }
        catch (Exception e)
        {
            Journal.Ecrire($"mise à jour {p.Version} : installation", e);
            return false;
        }
    }

    public void Dispose()
    {
        _verification.Stop();
        _attente.Stop();
        _http.Dispose();
    }
}
