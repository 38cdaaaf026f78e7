// In-memory stand-ins for the device services the app injects (stores, device info, notifier, ringtone).
using BrateLin.Abstractions;

namespace BrateLin.Tests;

/// <summary>
/// Backs the secure, settings and cache store interfaces with one dictionary. Phone gives each role
/// its own instance, and a test can pass the same instance to two phones so they share stored data.
/// </summary>
sealed class MemoryStore : ISecureStore, ISettingsStore, ICacheStore
{
    public readonly Dictionary<string, string> Values = new();
    public string? Read(string key) => Values.GetValueOrDefault(key);
    /// <summary>
    /// Writing null removes the key, so a later Read returns null and not an empty string.
    /// </summary>
    public void Write(string key, string? value) { if (value is null) Values.Remove(key); else Values[key] = value; }
    public void Delete(string key) => Values.Remove(key);
    public string? GetString(string key) => Read(key);
    public void SetString(string key, string value) => Values[key] = value;
    /// <summary>
    /// SetBool stores bool.ToString() and this parses it back. Any other text under the key makes
    /// bool.Parse throw FormatException.
    /// </summary>
    public bool? GetBool(string key) => Read(key) is { } v ? bool.Parse(v) : null;
    public void SetBool(string key, bool? value) => Write(key, value?.ToString());
}

sealed class TestDevice : IDeviceInfo
{
    public string Platform => "windows";
    /// <summary>
    /// The pairing test expects this name to appear as "geraete_name" in the request body.
    /// </summary>
    public string DeviceName => "Testrechner";
    public string AppVersion => "1.0.0";
    public string UserAgent => "BrateLin-Test/1.0.0";
}

/// <summary>
/// Records each notification and ringtone call as a short tag in Events, in call order, so tests
/// can assert on sequences. Only one argument of each call is kept.
/// </summary>
sealed class RecordingNotifier : INotifier, IRingtonePlayer
{
    public readonly List<string> Events = new();
    public void MissedCall(string handle, string displayName, DateTimeOffset at) => Events.Add("missed " + handle);
    public void AnrufFehlgeschlagen(string titel, string gegenstelle) => Events.Add("failed " + titel);
    public void WaehlauftragBereit(Guid auftragId, string anzeige) => Events.Add("job " + anzeige);
    public void IncomingCall(int callId, string displayName, string handle) => Events.Add("incoming " + handle);
    public void ClearIncomingCall(int callId) => Events.Add("clear " + callId);
    public void ClearWaehlauftrag(Guid auftragId) => Events.Add("clearjob");
    public void Play(string key) => Events.Add("ring " + key);
    public void Silence() => Events.Add("silence");
}
