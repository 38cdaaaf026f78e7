/*
 * Windows services the phone reports through: toasts with the arguments AppServices.HandleToast
 * reads, the looping ringtone, network and standby changes, and the update service over the core's
 * UpdateChecker and UpdateFlow with the manifest address set at build time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using BrateLin.Abstractions;
using BrateLin.Update;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.System.Power;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace BrateLin.App.Platform;

internal sealed class ToastNotifier : INotifier, IDisposable
{
    /// <summary>Die Argumente eines angetippten Toasts oder seiner Knoepfe.</summary>
    public event Action<IDictionary<string, string>>? Invoked;

    public ToastNotifier()
    {
        AppNotificationManager.Default.NotificationInvoked += (_, e) => Invoked?.Invoke(e.Arguments);
        AppNotificationManager.Default.Register();
    }

    static void Zeigen(AppNotificationBuilder b, string? tag = null)
    {
        var n = b.BuildNotification();
        if (tag is not null) n.Tag = tag;
        AppNotificationManager.Default.Show(n);
    }

    public void MissedCall(string handle, string displayName, DateTimeOffset at) => Zeigen(new AppNotificationBuilder()
        .AddArgument("action", "callback").AddArgument("handle", handle)
        .AddText("Verpasster Anruf").AddText($"{displayName}, {at.ToLocalTime():HH:mm}")
        .AddButton(new AppNotificationButton("Zurueckrufen").AddArgument("action", "callback").AddArgument("handle", handle)));

    public void AnrufFehlgeschlagen(string titel, string gegenstelle) => Zeigen(new AppNotificationBuilder()
        .AddText(titel).AddText(gegenstelle));

    public void WaehlauftragBereit(Guid auftragId, string anzeige) => Zeigen(new AppNotificationBuilder()
        .AddArgument("action", "waehlauftrag").AddArgument("id", auftragId.ToString())
        .AddText("Waehlauftrag").AddText(anzeige + " anrufen?"), "auftrag-" + auftragId);

    public void IncomingCall(int callId, string displayName, string handle) => Zeigen(new AppNotificationBuilder()
        .AddText("Eingehender Anruf").AddText(displayName == handle ? handle : $"{displayName} ({handle})")
        .AddButton(new AppNotificationButton("Annehmen").AddArgument("action", "answer").AddArgument("call", callId.ToString()))
        .AddButton(new AppNotificationButton("Ablehnen").AddArgument("action", "reject").AddArgument("call", callId.ToString()))
        // Stumm: es klingelt der RingtonePlayer, und ein anklopfender zweiter Anruf klingelt nicht.
        .SetScenario(AppNotificationScenario.IncomingCall).MuteAudio(), "anruf-" + callId);

    public void ClearIncomingCall(int callId) => _ = AppNotificationManager.Default.RemoveByTagAsync("anruf-" + callId);

    public void ClearWaehlauftrag(Guid auftragId) => _ = AppNotificationManager.Default.RemoveByTagAsync("auftrag-" + auftragId);

    public void Dispose() => AppNotificationManager.Default.Unregister();
}

/// <summary>Der Windows-Anrufklang in Schleife, bis Silence.</summary>
internal sealed class RingtonePlayer : IRingtonePlayer, IDisposable
{
    readonly MediaPlayer _player = new()
    {
        IsLoopingEnabled = true,
        Source = MediaSource.CreateFromUri(new Uri("ms-winsoundevent:Notification.Looping.Call")),
    };

    public void Play(string key) => _player.Play();

    public void Silence()
    {
        _player.Pause();
        _player.PlaybackSession.Position = TimeSpan.Zero;
    }

    public void Dispose() => _player.Dispose();
}

/// <summary>Netz- und Standby-Wechsel, auf den UI-Thread gereicht.</summary>
internal sealed class SystemMonitor : IDisposable
{
    readonly Action<Action> _dispatch;

    public static bool IsAvailable => NetworkInterface.GetIsNetworkAvailable();

    public event Action<bool, string>? NetworkChanged;
    public event Action? Suspending;
    public event Action? Resumed;

    public SystemMonitor(Action<Action> dispatch)
    {
        _dispatch = dispatch;
        NetworkChange.NetworkAddressChanged += NetzGeaendert;
        NetworkChange.NetworkAvailabilityChanged += NetzGeaendert;
        PowerManager.SystemSuspendStatusChanged += StandbyGeaendert;
    }

    void NetzGeaendert(object? sender, EventArgs e)
    {
        var verfuegbar = IsAvailable;
        var beschreibung = string.Join(", ", NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.Name));
        _dispatch(() => NetworkChanged?.Invoke(verfuegbar, beschreibung));
    }

    void StandbyGeaendert(object? sender, object e)
    {
        switch (PowerManager.SystemSuspendStatus)
        {
            case SystemSuspendStatus.Entering: _dispatch(() => Suspending?.Invoke()); break;
            case SystemSuspendStatus.AutoResume or SystemSuspendStatus.ManualResume: _dispatch(() => Resumed?.Invoke()); break;
        }
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= NetzGeaendert;
        NetworkChange.NetworkAvailabilityChanged -= NetzGeaendert;
        PowerManager.SystemSuspendStatusChanged -= StandbyGeaendert;
    }
}

/// <summary>Update-Pruefung und -Download; ohne Manifest-Adresse im Build abgeschaltet.</summary>
internal sealed class UpdateService
{
    static readonly string Ordner = Path.Combine(AppPaths.Ordner, "updates");
    readonly UpdateChecker _checker;

    public UpdateService(HttpClient http, string appVersion, Action<string> log)
    {
        _checker = new UpdateChecker(http, TelefonKiBuildConfig.Wert("UpdateManifestUrl"), appVersion) { Log = log };
        Flow = new UpdateFlow(_checker, Ordner) { Log = log };
    }

    public UpdateFlow Flow { get; }
    public bool IsEnabled => Flow.IsEnabled;
    public string? LastError => Flow.LastError;

    /// <summary>Abgebrochene Downloads (.part) vom letzten Lauf entfernen.</summary>
    public static void Cleanup()
    {
        if (!Directory.Exists(Ordner)) return;
        foreach (var f in Directory.EnumerateFiles(Ordner, "*.part"))
        {
            try { File.Delete(f); }
            catch (IOException) { }
        }
    }
}
