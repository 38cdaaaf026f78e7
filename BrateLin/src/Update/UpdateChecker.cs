/*
 * Fetches an HTTPS update manifest at most once per Interval unless forced, and compares its
 * version with the running one. A newer manifest is kept in Available and raises UpdateAvailable.
 * DownloadAsync streams the installer to a .part file, verifies its hash, and only then moves it
 * into place.
 */
namespace BrateLin.Update;

public sealed class UpdateChecker
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly HttpClient _http;
    private readonly Uri? _manifestUrl;
    private readonly string _currentVersion;
    private readonly TimeProvider _time;

    /// <summary>
    /// Set before the request, so a failed check also waits a full interval before the next
    /// unforced one.
    /// </summary>
    private DateTimeOffset? _lastCheck;

    public UpdateManifest? Available { get; private set; }
    public string? LastError { get; private set; }

    public event Action<UpdateManifest>? UpdateAvailable;

    public bool IsEnabled => _manifestUrl is not null;

    public Action<string> Log { get; set; } = _ => { };

    public UpdateChecker(HttpClient http, string? manifestUrl, string currentVersion, TimeProvider? time = null)
    {
        _http = http;
        _currentVersion = currentVersion;
        _time = time ?? TimeProvider.System;
        // Only absolute https URLs enable the checker; anything else leaves it disabled and
        // CheckAsync returns null.
        if (Uri.TryCreate(manifestUrl?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            _manifestUrl = uri;
    }

    public async Task<UpdateManifest?> CheckAsync(bool force = false, CancellationToken ct = default)
    {
        if (_manifestUrl is null)
            return null;

        var jetzt = _time.GetUtcNow();
        // Within the interval the cached Available is returned, e.g. a check 2 h ago answers with
        // its result.
        if (!force && _lastCheck is { } zuletzt && jetzt - zuletzt < Interval)
            return Available;
        _lastCheck = jetzt;
        LastError = null;

        try
        {
            using var response = await _http.GetAsync(_manifestUrl, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = "HTTP " + (int)response.StatusCode;
                Log("Update-Pruefung: " + LastError);
                return null;
            }
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var manifest = UpdateManifest.Parse(json);
            if (manifest is null)
            {
                LastError = "Manifest ungueltig";
                Log("Update-Pruefung: Manifest ungueltig");
                return null;
            }
            // An up-to-date result returns null but leaves any earlier Available in place.
            if (!manifest.IsNewerThan(_currentVersion))
            {
                Log("Update-Pruefung: " + _currentVersion + " ist aktuell");
                return null;
            }
            Available = manifest;
            Log("Update verfuegbar: " + manifest.Version);
            UpdateAvailable?.Invoke(manifest);
            return manifest;
        }
        catch (HttpRequestException e)
        {
            LastError = e.Message;
            Log("Update-Pruefung fehlgeschlagen: " + e.Message);
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            LastError = "Zeitueberschreitung";
            Log("Update-Pruefung: Zeitueberschreitung");
            return null;
        }
    }

    public async Task<string> DownloadAsync(UpdateManifest manifest, string targetDir,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(targetDir);
        var target = Path.Combine(targetDir, manifest.FileName);
        var tmp = target + ".part";

        // Reading from headers onward streams the body to disk instead of buffering it in memory;
        // a non-success status throws.
        using (var response = await _http.GetAsync(new Uri(manifest.DownloadUrl),
                   HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(tmp);
            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
        }

        // The file is closed before hashing because its using scope has ended.
        await using (var read = File.OpenRead(tmp))
        {
            if (!manifest.MatchesHash(read))
            {
                // On a mismatch the partial file is closed and deleted and an existing target stays
                // untouched.
                await read.DisposeAsync().ConfigureAwait(false);
                File.Delete(tmp);
                throw new UpdateException("Pruefsumme des Installers stimmt nicht - Download verworfen.");
            }
        }
        File.Move(tmp, target, overwrite: true);
        return target;
    }
}

/// <summary>
/// Thrown by DownloadAsync when the downloaded installer fails the checksum.
/// </summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}
