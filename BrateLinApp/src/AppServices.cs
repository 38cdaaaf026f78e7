/*
 * Builds and owns the app's services for the whole process lifetime, independent of the window.
 * The constructor creates stores, the telefon.ki account, dial-job manager, contacts, call list,
 * SIP engine, notifier, ringtone and the Softphone that combines them, then links system-monitor
 * and toast events to the phone. Callbacks from other threads go through Dispatch onto the UI
 * queue. Start must follow construction: it starts the phone, restores do-not-disturb and the
 * audio choice from settings and begins update checks every thirty minutes. Dispose stops the
 * timer and tears the services down, releasing the shared HttpClient last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using BrateLin.Abstractions;
using BrateLin.App.Platform;
using BrateLin.Engine;
using BrateLin.Interop;
using BrateLin.Kontakte;
using BrateLin.Sip;
using BrateLin.Telefonie;
using BrateLin.TelefonKi;
using BrateLin.Waehlauftrag;

namespace BrateLin.App;

/// <summary>
/// Verdrahtung der plattformnahen Dienste.
///
/// Das Telefon lebt hier, nicht am Fenster. Schliesst der Nutzer das Fenster, beendet sich
/// nur die Oberflaeche - das Telefon bleibt eingetragen und erreichbar.
/// </summary>
sealed class AppServices : IDisposable
{
    /// <summary>
    /// Settings keys. Audio devices are stored by name and resolved to engine ids only when they
    /// are applied.
    /// </summary>
    const string CaptureDeviceKey = "audio.capture";
    const string PlaybackDeviceKey = "audio.playback";
    const string WaehlauftragSofortKey = "waehlauftrag.sofort";
    const string NichtStoerenKey = "nichtstoeren";

    readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// One HttpClient is shared by the telefon.ki client and UpdateService, so Dispose releases it
    /// after everything else.
    /// </summary>
    readonly HttpClient _http = new();
    /// <summary>
    /// Created on the UI dispatcher, so its ticks run on the UI thread.
    /// </summary>
    readonly DispatcherQueueTimer _updateTimer;

    public ISecureStore Secure { get; }
    public ISettingsStore Settings { get; }
    public IDeviceInfo Device { get; }
    public SipEngine Engine { get; }
    public ToastNotifier Notifier { get; }
    public RingtonePlayer Ringtone { get; }
    public SystemMonitor Monitor { get; }
    public TelefonKiAccount Account { get; }
    public Kontaktbuch Kontakte { get; }
    public Anrufliste Anrufliste { get; }
    public Telefonie.Softphone Phone { get; }
    public UpdateService Updates { get; }

    /// <summary>
    /// Holt das Fenster wieder hervor.
    /// </summary>
    public event Action? ShowRequested;

    /// <summary>
    /// Ob das Fenster sichtbar ist. Waehlauftraege gelten nur dann als aktiv,
    /// ausser <see cref="WaehlauftragSofort"/> ist gesetzt.
    /// </summary>
    public Func<bool> FensterSichtbar { get; set; } = () => false;

    /// <summary>
    /// UpdateChanged is always raised through Dispatch, from the subscription made in Start.
    /// </summary>
    public event Action? UpdateChanged;
    public event Action? NetzChanged;

    /// <summary>
    /// Haelt Waehlauftraege auch ohne sichtbares Fenster aktiv. Die Wahl
    /// landet in den Einstellungen.
    /// </summary>
    public bool WaehlauftragSofort
    {
        // A missing key reads as false.
        get => Settings.GetBool(WaehlauftragSofortKey) ?? false;
        set => Settings.SetBool(WaehlauftragSofortKey, value);
    }

    /// <summary>
    /// Nicht stoeren wird gespeichert und beim Start wiederhergestellt.
    /// </summary>
    public bool NichtStoeren
    {
        // The getter reports the phone's live state; the setter persists the value before applying
        // it, and Start restores it from settings.
        get => Phone.NichtStoeren;
        set
        {
            Settings.SetBool(NichtStoerenKey, value);
            Phone.SetNichtStoeren(value);
        }
    }

    /// <summary>
    /// Starts from SystemMonitor.IsAvailable at construction and afterwards follows NetworkChanged.
    /// </summary>
    public bool NetzVerfuegbar { get; private set; } = SystemMonitor.IsAvailable;

    public AppServices(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;

        Secure = new CredentialStore();
        Settings = new JsonSettingsStore();
        Device = new WindowsDeviceInfo();

        // Build-Konfiguration - ohne Anon-Key laesst sich keine Anmeldung
        // aufbauen, der Hinweis liegt im Protokoll
        var teleKiConfig = TelefonKiBuildConfig.Read();
        // The client is created even without a key; IsConfigured only decides whether a startup
        // log line is written.
        var teleKiClient = new TelefonKiClient(teleKiConfig, _http);

        if (!teleKiClient.IsConfigured)
            StartupLog.Info("telefon.ki: Build ohne Anon-Key - Anmeldung nicht moeglich");

        Account = new TelefonKiAccount(teleKiClient, Secure, Device);
        // The realtime URL is read from Account each time the lambda runs. Likewise, IstAktiv
        // below calls FensterSichtbar at every check, so a delegate the window assigns later takes
        // effect.
        var realtime = new TelefonKiRealtime(() => Account.RealtimeUrl);

        // Bevor das Telefon verdrahtet wird - sonst pruefte es gegen IstAktiv=null
        var waehlauftraege = new WaehlauftragManager(Account, realtime)
        {
            IstAktiv = () => WaehlauftragSofort || FensterSichtbar(),
        };
        // Contacts and the call list share one cache store.
        var kontaktCache = new JsonCacheStore();
        Kontakte = new Kontaktbuch(Account, kontaktCache);
        Anrufliste = new Anrufliste(kontaktCache, Account);
        // The engine receives Dispatch so its callbacks are queued onto the UI thread.
        Engine = new SipEngine(Dispatch);
        Notifier = new ToastNotifier();
        Ringtone = new RingtonePlayer();
        Phone = new Telefonie.Softphone(Engine, new SipSettingsStore(Secure, Settings),
            Account, waehlauftraege, Notifier, Ringtone, Device,
            kontakte: Kontakte, anrufliste: Anrufliste);
        // Assigned after Phone exists, because Kontakte has to be created first and passed into
        // the Softphone.
        Kontakte.Log = Phone.AddLog;
        // Update log lines may come from any thread and are marshalled before they reach the phone
        // log.
        Updates = new UpdateService(_http, Device.AppVersion, line => Dispatch(() => Phone.AddLog(line)));
        Monitor = new SystemMonitor(Dispatch);

        // Handlers run in subscription order: the flag and NetzChanged update first, then the
        // phone reacts.
        Monitor.NetworkChanged += (available, _) => { NetzVerfuegbar = available; NetzChanged?.Invoke(); };
        Monitor.NetworkChanged += Phone.NetworkChanged;
        Monitor.Suspending += Phone.Suspend;
        Monitor.Resumed += Phone.Resume;

        // Toastaktionen laufen ueber den UI-Thread
        Notifier.Invoked += args => Dispatch(() => HandleToast(args));
        Phone.IncomingRinging += call => Notifier.IncomingCall(call.Id, call.DisplayName, call.Handle);

        // Created here but only started in Start.
        _updateTimer = dispatcher.CreateTimer();
        _updateTimer.Interval = TimeSpan.FromMinutes(30);
        _updateTimer.IsRepeating = true;
        // Fire-and-forget and not forced; the returned task is discarded.
        _updateTimer.Tick += delegate { _ = CheckUpdatesAsync(false); };
    }

    /// <summary>
    /// Die Rueckmeldungen der Engine kommen von fremden Threads. WinUI erlaubt UI-Zugriffe
    /// nur vom UI-Thread.
    /// </summary>
    public void Dispatch(Action action) => _dispatcher.TryEnqueue(() => action());

    public void Start()
    {
        // The phone starts first: ApplyAudioDevices returns early unless the engine is running.
        Phone.Start();
        Phone.SetNichtStoeren(Settings.GetBool(NichtStoerenKey) ?? false);
        ApplyAudioDevices();
        UpdateService.Cleanup();

        Updates.Flow.Changed += () => Dispatch(() => UpdateChanged?.Invoke());
        // One check right away, then the timer repeats it every thirty minutes.
        _ = CheckUpdatesAsync(false);
        _updateTimer.Start();
    }

    public Task CheckUpdatesAsync(bool force) => Updates.Flow.PruefenAsync(force);

    #region Audiogeraete

    public string CaptureDeviceName
    {
        get => Settings.GetString(CaptureDeviceKey);
        // The new choice is stored and applied immediately when the engine is running.
        set { Settings.SetString(CaptureDeviceKey, value); ApplyAudioDevices(); }
    }

    public string PlaybackDeviceName
    {
        get => Settings.GetString(PlaybackDeviceKey);
        set { Settings.SetString(PlaybackDeviceKey, value); ApplyAudioDevices(); }
    }

    /// <summary>Die auswaehlbaren Geraete. Leer, solange die Engine nicht laeuft.</summary>
    public IReadOnlyList<AudioDevice> AudioDevices()
    {
        // A stopped engine or a SipEngineException both yield an empty list, never null.
        if (!Engine.IsRunning) return Array.Empty<AudioDevice>();
        try { return Engine.AudioDevices(); }
        catch (SipEngineException) { return Array.Empty<AudioDevice>(); }
    }

    /// <summary>Uebernimmt die gespeicherte Auswahl in die Engine.</summary>
    void ApplyAudioDevices()
    {
        if (!Engine.IsRunning) return;

        var devices = AudioDevices();
        // Capture and playback are matched separately. A stored name that is unset or no longer
        // listed resolves to -1 for that direction; for example, an unplugged headset yields
        // capture -1 while playback can still match.
        var capture = devices.FirstOrDefault(d => d.IsCapture && d.Name == CaptureDeviceName)?.Id ?? -1;
        var playback = devices.FirstOrDefault(d => d.IsPlayback && d.Name == PlaybackDeviceName)?.Id ?? -1;

        // A rejected selection is only logged; the stored names stay unchanged.
        try { Engine.SetAudioDevices(capture, playback); }
        catch (SipEngineException ex) { Phone.AddLog($"Audiogeraete: {ex.Message}"); }
    }

    #endregion

    #region Toastaktionen

    /// <summary>
    /// Fuehrt die Aktion eines Toasts aus. Ausser nach dem Ablehnen eines Anrufs
    /// holt das das Fenster nach vorn.
    /// </summary>
    public void HandleToast(IDictionary<string, string> args)
    {
        // Without an action key the toast only brings the window forward.
        if (!args.TryGetValue("action", out var action)) { ShowRequested?.Invoke(); return; }

        // Missing or unparseable parameters break out to the final ShowRequested. For example,
        // "answer" with call "abc" fails TryCall, so nothing is answered and only the window is
        // shown.
        switch (action)
        {
            case "callback":
                if (args.TryGetValue("handle", out var ruf))
                { Phone.CallbackRequested(ruf); ShowRequested?.Invoke(); return; }
                break;

            case "answer":
                if (TryCall(args, out var angenommen))
                { Phone.Answer(angenommen); ShowRequested?.Invoke(); return; }
                break;

            case "reject":
                // Reject is the only action that leaves the window where it is.
                if (TryCall(args, out var beendet)) { Phone.Hangup(beendet); return; }
                break;

            case "waehlauftrag":
                // The id must parse as a Guid; otherwise only the window is shown.
                if (args.TryGetValue("id", out var auftrag) && Guid.TryParse(auftrag, out var id))
                { Phone.Waehlauftraege.Angetippt(id); ShowRequested?.Invoke(); return; }
                break;
        }

        ShowRequested?.Invoke();
    }

    /// <summary>
    /// Ordnet das Gespraech des Toasts wieder zu. Ein Gespraech, das sich erledigt
    /// hat, ignorieren - nach einem Netzabbruch kaeme sonst ein Anruf ins Leere.
    /// </summary>
    bool TryCall(IDictionary<string, string> args, out ActiveCall call)
    {
        // Placeholder for the false path; callers use call only when true is returned.
        call = null!;

        // The id is parsed with the invariant culture; CallWith returning null, meaning the call
        // is gone, also yields false.
        if (args.TryGetValue("call", out var id)
            && int.TryParse(id, System.Globalization.CultureInfo.InvariantCulture, out var callId)
            && Phone.CallWith(callId) is { } erreicht)
        {
            call = erreicht;
            return true;
        }

        return false;
    }

    #endregion

    public void Dispose()
    {
        // The timer stops first so no update check starts during teardown, and the monitor is
        // disposed before the phone shuts down.
        _updateTimer.Stop();
        Monitor.Dispose();
        Phone.Shutdown();
        Ringtone.Dispose();
        Notifier.Dispose();
        _http.Dispose();
    }
}
