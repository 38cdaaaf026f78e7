/*
 * Describes the latest release as read from JSON and answers the questions the update flow asks of
 * it. Parse deserializes with case-insensitive property names and keeps the result only if IsValid
 * holds. So every manifest it returns has a parseable version, an absolute HTTPS link and a
 * 64-digit hex hash. FileName, IsNewerThan and MatchesHash rely on that: FileName builds a Uri
 * from the link, IsNewerThan compares versions through ParseVersion, and MatchesHash checks
 * downloaded bytes against Sha256.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateLin.Update
{
    /// <summary>
    /// Update-Manifest: neueste Version, Direktlink auf den Installer und dessen SHA-256.
    /// </summary>
    /// <remarks>
    /// JSON GroSS-/KLEINschreibung ist egal (PropertyNameCaseInsensitive), kamelCase auch:
    /// akzeptiert werden version / downloadUrl / sha256 / releaseNotes / releaseDate / isMandatory.
    /// </remarks>
    public sealed record UpdateManifest
    {
        public string Version { get; init; } = "";
        public string DownloadUrl { get; init; } = "";
        /// <summary>SHA-256 des Installers, hex.</summary>
        public string Sha256 { get; init; } = "";
        public string? ReleaseNotes { get; init; }
        public DateTimeOffset? ReleaseDate { get; init; }
        public bool IsMandatory { get; init; }

        /// <summary>
        /// AllowReadingFromString lets numeric fields arrive as JSON strings.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        /// <summary>null bei unbrauchbarem Manifest; der Aufrufer meldet es statt zu raten.</summary>
        public static UpdateManifest? Parse(string json)
        {
            UpdateManifest? manifest;
            try
            {
                // Deserialize yields null for a JSON literal null, and the validity check below
                // rejects that as well.
                manifest = JsonSerializer.Deserialize<UpdateManifest>(json, Json);
            }
            catch (JsonException)
            {
                return null;
            }
            return manifest is { IsValid: true } ? manifest : null;
        }

        /// <summary>
        /// Gueltig nur mit lesbarer Version, absolutem HTTPS-Link und 64-stelligem Hex-Hash.
        /// </summary>
        public bool IsValid =>
            ParseVersion(Version) is not null
            && Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && Sha256?.Length == 64 && Sha256.All(Uri.IsHexDigit);

        /// <summary>Dateiname aus der URL; Fallback fuer URL ohne Dateinamen.</summary>
        public string FileName =>
            Path.GetFileName(new Uri(DownloadUrl).AbsolutePath) is { Length: > 0 } name && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? name
                : $"BrateLinSetup-{Version}.exe";

        /// <summary>Strikt groesser als der installierte Stand. Gleich/kleiner: nichts zu tun.</summary>
        public bool IsNewerThan(string currentVersion)
        {
            // Both sides go through ParseVersion, so "v3.1.10" is newer than "3.1.9" because the
            // parts are compared as numbers. An unreadable version on either side yields false
            // rather than an update.
            var remote = ParseVersion(Version);
            var local = ParseVersion(currentVersion);
            return remote is not null && local is not null && remote > local;
        }

        /// <summary>
        /// Pruefpflicht: der Installer muss byte-genau zum Hash des Manifests passen.
        /// </summary>
        public bool MatchesHash(Stream content) =>
            string.Equals(Convert.ToHexString(SHA256.HashData(content)), Sha256, StringComparison.OrdinalIgnoreCase);

        /// <summary>"3.1.1" / "v3.1.1" -> 3.1.1. Unbrauchbar: null.</summary>
        public static Version? ParseVersion(string? raw)
        {
            var text = raw?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // A leading v or V is dropped, so "v3.1.1" becomes "3.1.1".
            if (text.StartsWith('v') || text.StartsWith('V'))
            {
                text = text[1..];
            }
            // Pre-release and build suffixes are cut off, so "3.1.1-beta+7" compares as 3.1.1. A
            // suffix at position 0 is kept, and the parse then fails.
            var suffixStart = text.IndexOfAny(['-', '+']);
            if (suffixStart > 0)
            {
                text = text[..suffixStart];
            }
            // System.Version needs at least two parts, so a bare "7" is read as 7.0.
            if (!text.Contains('.', StringComparison.Ordinal))
            {
                text += ".0";
            }
            // TryParse rejects non-numeric parts and more than four components, and null is
            // returned.
            return System.Version.TryParse(text, out var parsed) ? parsed : null;
        }

        /// <summary>Veroeffentlichungsdatum lokal und kurz; ohne Datum leer.</summary>
        public string ReleaseDateText =>
            ReleaseDate?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) ?? "";
    }
}
