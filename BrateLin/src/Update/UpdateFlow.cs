/*
 * Drives one update run from the check to an installer on disk and reports progress through Stage,
 * Manifest, InstallerPath and Fehler. PruefenAsync asks the checker for a manifest and, unless
 * that version is already ready, hands it to LadenAsync. ErneutLadenAsync reruns only the download
 * step for the remembered manifest. Both entry points share _laufend, so at most one run is active
 * and later callers get the running task. LadenAsync reuses an installer already on disk if its
 * hash matches, otherwise downloads it, and signals every state change through Changed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrateLin.Update
{
    /// <summary>
    /// Steuert den Update-Ablauf: pruefen - volles Manifest holen - Installer laden.
    /// Kein Prompt, kein Dialog. Der Aufrufer entscheidet, wann installiert wird.
    /// </summary>
    public sealed class UpdateFlow
    {
        private readonly UpdateChecker _checker;
        private readonly string _downloadDir;
        /// <summary>
        /// The run currently in flight, shared by PruefenAsync and ErneutLadenAsync. Once it has
        /// completed, the next call replaces it.
        /// </summary>
        private Task? _laufend;

        public UpdateStage Stage { get; private set; }
        /// <summary>Gesetzt ab LaedtHerunter: fuer Anzeige und fuer die Installation.</summary>
        public UpdateManifest? Manifest { get; private set; }
        /// <summary>Nur in Stage == Bereit gesetzt: der geprufte Installer auf der Platte.</summary>
        public string? InstallerPath { get; private set; }
        /// <summary>Nur bei Stage == Fehler gesetzt: Grund fuer die Anzeige im Host.</summary>
        public string? Fehler { get; private set; }

        /// <summary>Wird bei jeder Aenderung von Stage, Installer oder Fehler ausgeloest.</summary>
        public event Action? Changed;

        public bool IsEnabled => _checker.IsEnabled;
        public string? LastError => _checker.LastError;
        public Action<string> Log { get; set; } = _ => { };

        public UpdateFlow(UpdateChecker checker, string downloadDir)
        {
            _checker = checker;
            _downloadDir = downloadDir;
        }

        /// <summary>
        /// Laeuft ein Lauf noch, wird nichts dazugestapelt.
        /// </summary>
        public Task PruefenAsync(bool force = false, CancellationToken ct = default)
        {
            // A second call while a run is pending gets the same task back, so its force flag and
            // token are ignored.
            if (_laufend is { IsCompleted: false })
            {
                return _laufend;
            }
            _laufend = PruefenIntern(force, ct);
            return _laufend;
        }

        private async Task PruefenIntern(bool force, CancellationToken ct)
        {
            // ConfigureAwait(true) resumes on the caller's context, so the state changes and
            // Changed events that follow happen there as well.
            var manifest = await _checker.CheckAsync(force, ct).ConfigureAwait(true);
            // With no manifest the run ends here, and Stage, Manifest and Fehler keep their
            // previous values.
            if (manifest is null)
            {
                return;
            }
            // Schon bereit mit derselben Version und vorhandenem Installer: kein zweiter Lauf.
            if (Stage == UpdateStage.Bereit && Manifest?.Version == manifest.Version
                && InstallerPath is { } bereits && File.Exists(bereits))
            {
                return;
            }
            await LadenAsync(manifest, ct).ConfigureAwait(true);
        }

        /// <summary>
        /// Erneut laden, etwa nach einem Fehler; ohne Manifest eine volle Pruefung.
        /// Ein bereits geladener Installer mit passendem Hash wird nicht neu geladen.
        /// </summary>
        public Task ErneutLadenAsync(CancellationToken ct = default)
        {
            // Without a remembered manifest there is nothing to download, so a forced full check
            // runs instead.
            if (Manifest is null)
            {
                return PruefenAsync(force: true, ct);
            }
            if (_laufend is { IsCompleted: false })
            {
                return _laufend;
            }
            _laufend = LadenAsync(Manifest, ct);
            return _laufend;
        }

        private async Task LadenAsync(UpdateManifest manifest, CancellationToken ct)
        {
            // Fehler and InstallerPath are cleared first, so no stale path or error from an
            // earlier run stays visible while this run works.
            Manifest = manifest;
            Fehler = null;
            InstallerPath = null;
            var path = Path.Combine(_downloadDir, manifest.FileName);
            // An installer left from an earlier run, for example before a restart, is reused only
            // if its bytes still match the manifest hash. In that case there is no download and no
            // LaedtHerunter stage.
            if (BereitsGeladen(manifest, path))
            {
                InstallerPath = path;
                Stage = UpdateStage.Bereit;
                Log($"Update {manifest.Version}: Installer bereits geladen");
                Changed?.Invoke();
                return;
            }
            Stage = UpdateStage.LaedtHerunter;
            Changed?.Invoke();
            try
            {
                // The checker returns the path of the stored installer. Stage becomes Bereit only
                // if this call returns without throwing.
                InstallerPath = await _checker.DownloadAsync(manifest, _downloadDir, ct).ConfigureAwait(true);
                Stage = UpdateStage.Bereit;
                Log($"Update {manifest.Version} geladen und geprueft");
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                    or UpdateException or TaskCanceledException or UnauthorizedAccessException)
            {
                // Only the listed exception types lead to the Fehler stage. Any other exception
                // propagates out of the task and leaves Stage at LaedtHerunter.
                Stage = UpdateStage.Fehler;
                // Any cancellation, whether a timeout or the caller's token, is shown as
                // Zeitueberschreitung. Other errors show their exception message.
                Fehler = ex is TaskCanceledException ? "Zeitueberschreitung" : ex.Message;
                Log($"Update-Download fehlgeschlagen: {Fehler}");
            }
            // Raised after both success and failure, so listeners see the final Stage once.
            Changed?.Invoke();
        }

        /// <summary>True nur, wenn genau dieser Installer mit genau dem Hash des Manifests
        /// auf der Platte liegt.</summary>
        private static bool BereitsGeladen(UpdateManifest manifest, string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                // The stream is hashed to its end and closed before returning. A locked or
                // unreadable file counts as not loaded, so a fresh download is attempted.
                using var stream = File.OpenRead(path);
                return manifest.MatchesHash(stream);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
