/*
 * Runs a SIP softphone on top of an ISipEngine. It owns the single engine account id and keeps up
 * to two calls as ActiveCall records in a list, replacing each record whole on every change.
 * Engine events reach Handle, which turns registration, incoming-call, call-state, media and
 * transfer events into model updates, ringtone control, notifier calls and call-list entries. Dial
 * jobs from the WaehlauftragManager start at once when registered. Otherwise they are queued and a
 * registration is triggered, guarded by a deadline task and a retry task whose sources
 * WartezeitBeenden cancels together. Every public action and event ends in Notify, so the UI
 * re-reads the properties after each change; Start must run before anything can register or dial.
 */
using System.Globalization;

using BrateLin.Abstractions;
using BrateLin.Engine;
using BrateLin.Kontakte;
using BrateLin.Sip;
using BrateLin.TelefonKi;
using BrateLin.Waehlauftrag;

namespace BrateLin.Telefonie;

/// <summary>
/// Single owner of the engine account id, the call list and the dial-job queue; every change to
/// them goes through the methods below and ends with Notify raising Changed.
/// </summary>
public sealed class Softphone
{
    /// <summary>
    /// HandleIncoming rejects a new call once two exist, and CanStartSecondCall allows an outgoing
    /// call only below two.
    /// </summary>
    public const int MaxCalls = 2; // A + B
    /// <summary>
    /// Register passes this as RegTimeoutSeconds, so each registration asks for a one-hour expiry.
    /// </summary>
    public const int RegistrationSeconds = 3600;
    /// <summary>
    /// AddLog keeps at most this many lines, newest first, and trims the oldest beyond it.
    /// </summary>
    private const int MaxLog = 200;

    private readonly ISipEngine _engine;
    private readonly SipSettingsStore _store;
    private readonly INotifier _notifier;
    private readonly IRingtonePlayer _ringtone;
    private readonly IDeviceInfo _device;
    private readonly TimeProvider _time;

    /// <summary>
    /// Records are replaced, not mutated, through Update; list order is insertion order, which
    /// decides which call the FirstOrDefault lookups in ActiveCall, HeldCall and RingingCall
    /// return.
    /// </summary>
    private readonly List<ActiveCall> _calls = new();
    private readonly List<string> _log = new();
    private readonly Kontaktbuch? _kontakte;
    private readonly Anrufliste? _anrufliste;

    /// <summary>
    /// Engine account id from AddAccount, or null without an account; many guards use it as the
    /// "account present" check.
    /// </summary>
    private int? _accId;
    /// <summary>
    /// Dial jobs that arrived before registration. RegistrierungFuerWaehlauftraege drains them on
    /// success, and WartendeAuftraegeAufgeben fails them on timeout or account removal.
    /// </summary>
    private readonly List<Waehlauftrag.Waehlauftrag> _wartendeWaehlauftraege = new();
    /// <summary>
    /// Maps an engine call id to the dial job that started it, so WaehlauftragBeendet can report
    /// that job when the call disconnects.
    /// </summary>
    private readonly Dictionary<int, Guid> _auftragByCall = new();

    // Wie lange ein Waehlauftrag auf die Registrierung wartet, bevor er aufgegeben wird.
    public static readonly TimeSpan WaehlauftragRegistrierungTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Pause before NeuRegistrierenAsync triggers another registration after a failed attempt while
    /// jobs are still waiting.
    /// </summary>
    private static readonly TimeSpan WaehlauftragRegistrierungRetry = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Non-null while the deadline task runs; a second queued job reuses it, so the deadline is not
    /// extended.
    /// </summary>
    private CancellationTokenSource? _waehlauftragFrist;
    /// <summary>
    /// Non-null while a retry is scheduled, so repeated failures do not stack several retry tasks.
    /// </summary>
    private CancellationTokenSource? _waehlauftragNeuRegistrieren;
    /// <summary>
    /// Id of the call the ringtone plays for; only the first incoming call sets it, and StopRinging
    /// silences only while it is set.
    /// </summary>
    private int? _ringingFor;
    // Anrufe, die wegen „Nicht stoeren" abgewiesen wurden. Sie klingeln nie und zaehlen deshalb auch nicht als
    // verpasst, wenn sie enden.
    private readonly HashSet<int> _stillAbgewiesen = new();

    /// <summary>
    /// Loaded from the store in the constructor and replaced only by Apply, the SipRevoked handler
    /// and ForgetSettings.
    /// </summary>
    public SipSettings Settings { get; private set; }
    public RegistrationState Registration { get; private set; } = RegistrationState.UnregisteredState;
    public AusgehendeRufnummer AusgehendeRufnummer { get; private set; } = Telefonie.AusgehendeRufnummer.Standard;
    /// <summary>
    /// Exposes the live list, so a reader sees later changes without copying.
    /// </summary>
    public IReadOnlyList<ActiveCall> Calls => _calls;
    public IReadOnlyList<string> Log => _log;
    /// <summary>
    /// Set only when StartEngine fails and never cleared in this class.
    /// </summary>
    public string? EngineError { get; private set; }
    public string PjVersion => _engine.Version;

    // Hinweis auf einen fehlgeschlagenen ausgehenden Anruf. Dieselbe Meldung steht im Verbindungsprotokoll.
    public AnrufHinweis? AnrufHinweis { get; private set; }
    // Rueckrufnummer, wenn der Anruf nicht sofort starten kann (schon im Gespraech oder noch nicht registriert).
    public string? CallbackNumber { get; set; }
    public WaehlauftragVorbelegung? WaehlauftragVorbelegung { get; private set; }
    public bool NichtStoeren { get; private set; }

    public TelefonKiAccount Account { get; }
    public WaehlauftragManager Waehlauftraege { get; }
    public Kontaktbuch? Kontakte => _kontakte;
    public Anrufliste? Anrufliste => _anrufliste;

    public event Action? Changed;
    public event Action<ActiveCall>? IncomingRinging;
    public event Action<bool>? InCallChanged;

    /// <summary>
    /// time falls back to the system clock so a fake clock can drive the timers and log stamps;
    /// kontakte and anrufliste may be null, and every use goes through ?. for that.
    /// </summary>
    public Softphone(ISipEngine engine, SipSettingsStore store, TelefonKiAccount account,
                     WaehlauftragManager waehlauftraege,
                     INotifier notifier, IRingtonePlayer ringtone, IDeviceInfo device, TimeProvider? time = null,
                     Kontaktbuch? kontakte = null, Anrufliste? anrufliste = null)
    {
        _engine = engine;
        _store = store;
        Account = account;
        Waehlauftraege = waehlauftraege;
        _notifier = notifier;
        _ringtone = ringtone;
        _device = device;
        _time = time ?? TimeProvider.System;
        _kontakte = kontakte;
        _anrufliste = anrufliste;
        // Settings are loaded before any handler is attached, so no handler sees an unset value.
        Settings = store.Load();

        if (_kontakte is not null)
        {
            // Contacts write into this connection log, and a contact change re-resolves names of
            // calls already in the list.
            _kontakte.Log = AddLog;
            _kontakte.Changed += KontakteGeaendert;
        }
        if (_anrufliste is not null) _anrufliste.Changed += Notify;

        // All engine events, including registration results, arrive through Handle.
        _engine.OnEvent += Handle;

        Account.SipSettingsReceived += s =>
        {
            Apply(s);
        };
        // Only settings that came from TelefonKi are cleared on revocation; manual settings are
        // kept. Unregister runs first, so waiting jobs fail with the account-removed reason before
        // the store is emptied.
        Account.SipRevoked += () =>
        {
            if (Settings.Source != SipSettingsSource.TelefonKi) return;
            Unregister();
            _store.Clear();
            Settings = new SipSettings();
            Notify();
        };
        Account.Log = AddLog;
        // An account change can withdraw the chosen outgoing number, so it is checked before the
        // UI is told.
        Account.Changed += () => { AusgehendeRufnummerAbgleichen(); Notify(); };

        Waehlauftraege.Log = AddLog;
        // The manager asks live whether a job can be taken now; the answer comes from
        // KannWaehlauftragAnnehmen at the moment of the call.
        Waehlauftraege.KannWaehlen = () => KannWaehlauftragAnnehmen;
        Waehlauftraege.OnStart += StarteWaehlauftrag;
        Waehlauftraege.OnMitteilung += a => _notifier.WaehlauftragBereit(a.Id, a.DisplayName);
        Waehlauftraege.OnMitteilungEntfernen += id => _notifier.ClearWaehlauftrag(id);
    }

    // MARK: - Direct methods

    public void Start()
    {
        // The engine starts, and registers when settings are complete, before the account resumes
        // and the job connection opens, so an arriving job already finds a running engine.
        StartEngine();
        Account.Resume();
        Waehlauftraege.Verbinden();
        _kontakte?.BeiBedarfAktualisieren();
    }

    public void Shutdown()
    {
        // Iterates a copy; TryEngine without an operation name swallows each failure silently, so
        // one failed hang-up does not stop the others.
        foreach (var call in _calls.ToArray())
            TryEngine(() => _engine.Hangup(call.Id));
        _calls.Clear();

        Waehlauftraege.Trennen();

        RemoveAccount();
        // The engine is shut down only after the account is removed, and only if it runs; a failed
        // StartEngine leaves it not running.
        if (_engine.IsRunning) _engine.Shutdown();
    }

    // MARK: - Gespraechsmodell
    //
    // Bis zu zwei Gespraeche sind moeglich (A und B). Aktiv ist das Gespraech,
    // das nicht gehalten wird. Halten und Auflegen laufen gegen diese Gespraeche.

    public ActiveCall? ActiveCall => _calls.FirstOrDefault(c => !c.OnHold && !c.IsRingingIncoming && c.State != CallState.Disconnected);
    /// <summary>
    /// ActiveCall above is the first call that is not held, not ringing incoming and not
    /// disconnected, so an outgoing call still in Calling counts as active; HeldCall is the first
    /// held one.
    /// </summary>
    public ActiveCall? HeldCall => _calls.FirstOrDefault(c => c.OnHold);
    public ActiveCall? RingingCall => _calls.FirstOrDefault(c => c.IsRingingIncoming);

    /// <summary>
    /// Priority is active, then ringing, then held, then any. WaitingCall below uses it: with A
    /// active and B ringing, Call is A and WaitingCall is B; with A held and B ringing, Call is B
    /// and WaitingCall is null.
    /// </summary>
    public ActiveCall? Call => ActiveCall ?? RingingCall ?? HeldCall ?? _calls.FirstOrDefault();

    // Der Anruf, der sich meldet, waehrend schon ein Gespraech laeuft (Anklopfen).
    public ActiveCall? WaitingCall => _calls.Count > 1 && RingingCall is { } r && r.Id != Call?.Id ? r : null;

    /// <summary>
    /// With at most two calls, this is the call that is not Call, or null when only one exists.
    /// </summary>
    public ActiveCall? OtherCall
    {
        get
        {
            var main = Call;
            if (main is null) return null;
            return _calls.FirstOrDefault(c => c.Id != main.Id);
        }
    }

    /// <summary>
    /// Swap needs a connected active call and a connected held call, neither of them in a transfer.
    /// </summary>
    public bool CanSwap => ActiveCall is { IsConnected: true, Transferring: false } a
                           && HeldCall is { IsConnected: true } h
                           && !h.Transferring;

    /// <summary>
    /// An attended transfer has the same precondition as a swap.
    /// </summary>
    public bool CanTransferAttended => CanSwap;

    /// <summary>
    /// Requires fewer than two calls, registration, nothing ringing and every existing call
    /// connected. With no calls All is true; with one call still in Calling, a second call is
    /// refused.
    /// </summary>
    public bool CanStartSecondCall =>
        _calls.Count < MaxCalls && Registration.IsRegistered && RingingCall is null && _calls.All(c => c.IsConnected);

    public ActiveCall? CallWith(int id) => _calls.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Replaces the record with the given id; an unknown id is ignored, so late events for removed
    /// calls change nothing.
    /// </summary>
    private void Update(int id, Func<ActiveCall, ActiveCall> change)
    {
        var index = _calls.FindIndex(c => c.Id == id);
        if (index < 0) return;
        _calls[index] = change(_calls[index]);
    }

    /// <summary>
    /// The contact name is resolved once here and refreshed later by KontakteGeaendert.
    /// </summary>
    private ActiveCall NeuesGespraech(int id, string remoteUri, CallState state, bool incoming) =>
        new() { Id = id, RemoteUri = remoteUri, State = state, Incoming = incoming, KontaktName = KontaktName(remoteUri) };

    private string? KontaktName(string remoteUri) => _kontakte?.Name(remoteUri);

    // Damit eine spaeter nachgeladene Nummer auch ein schon laufendes oder gehaltenes Gespraech aufloest.
    private void KontakteGeaendert()
    {
        // Compares ordinally and raises Notify only when at least one call's name actually
        // changed.
        var geaendert = false;
        for (var i = 0; i < _calls.Count; i++)
        {
            var name = KontaktName(_calls[i].RemoteUri);
            if (!string.Equals(name, _calls[i].KontaktName, StringComparison.Ordinal))
            {
                _calls[i] = _calls[i] with { KontaktName = name };
                geaendert = true;
            }
        }
        if (geaendert) Notify();
    }

    private void Remove(int id)
    {
        // Removing a call may remove the ringing one, so the ringtone is checked right after.
        _calls.RemoveAll(c => c.Id == id);
        StopRingingIfNeeded();
    }

    private void Notify() => Changed?.Invoke();

    // MARK: - Fehlgeschlagener Anruf (AnrufHinweis)

    public void AnrufHinweisSchliessen() => SetAnrufHinweis(null);

    private void SetAnrufHinweis(AnrufHinweis? anrufHinweis)
    {
        // Skips Notify when nothing changed; each failure builds a hint with a new Guid, so two
        // hints with the same text still differ.
        if (AnrufHinweis == anrufHinweis) return;
        AnrufHinweis = anrufHinweis;
        Notify();
    }

    // Engine lifecycle

    public void NetworkChanged(bool available, string description)
    {
        // Does nothing before the engine runs or without complete settings. Losing the network is
        // only logged; reconnecting waits for the next event that reports it available.
        if (!_engine.IsRunning || !Settings.IsComplete) return;
        if (!available) { AddLog("Netz verloren"); return; }
        AddLog("Netz: " + description);
        ReconnectAfterNetworkChange();
        Waehlauftraege.Aufwachen();
    }

    private void ReconnectAfterNetworkChange()
    {
        // While suspended nothing reconnects here; Resume wakes the engine instead.
        if (_engine.IsSuspended) return;

        // The IP change is skipped entirely while an incoming call rings; the log records that the
        // connection is kept.
        if (RingingCall is not null)
        {
            AddLog("Netz-Ereignis waehrend eingehendem Anruf: Verbindung bleibt");
            return;
        }

        try
        {
            _engine.HandleIpChange();
        }
        catch (SipEngineException e)
        {
            // If the engine cannot handle the IP change, the existing account is asked to register
            // again as a fallback.
            AddLog("Netzwechsel: Neuverbindung fehlgeschlagen (" + e.Message + "), registriere neu");
            if (_accId is { } id)
                TryEngine(() => _engine.SetRegistration(id, renew: true));
        }
    }

    /// Standby: Geraet wird bald suspendiert.
    public void Suspend()
    {
        // Does nothing before the engine runs.
        if (!_engine.IsRunning) return;

        // The job connection is dropped even when already suspended, so a repeated Suspend still
        // disconnects it.
        Waehlauftraege.Trennen();

        if (_engine.IsSuspended) return;

        _engine.Suspend(true);
        AddLog("Standby: SIP ruht");
        Notify();
    }

    /// Geraet ist aufgewacht.
    public void Resume()
    {
        // Does nothing before the engine runs.
        if (!_engine.IsRunning) return;

        Waehlauftraege.Aufwachen();

        _kontakte?.BeiBedarfAktualisieren();

        // After a suspend, the state is set to Registering until the next registration event, so
        // an old "registered" is not shown. Without a suspend, registration is triggered again on
        // the existing account.
        if (_engine.IsSuspended)
        {
            _engine.Suspend(false);
            if (_accId is { } id && Settings.IsComplete)
                Registration = RegistrationState.RegisteringState; // bis zur neuen Antwort, nicht die alte stehen lassen
            AddLog("Aufwachen: SIP verbindet neu");
        }
        else if (_accId is { } accId && Settings.IsComplete)
        {
            TryEngine(() => _engine.SetRegistration(accId, renew: true));
        }
        Notify();
    }

    private void StartEngine()
    {
        try
        {
            // Audio stays off after start and is switched on only when a call starts or is
            // answered.
            _engine.Start(_device.UserAgent, logLevel: 3);
            _engine.SetAudioActive(false);
            AddLog("SIP-Kern gestartet (pjproject " + _engine.Version + ")");
            if (Settings.IsComplete) Register();
        }
        catch (SipEngineException e)
        {
            // With the start failed, IsRunning guards make Register and the network handlers
            // return early.
            EngineError = e.Message;
            AddLog("SIP-Kern konnte nicht starten: " + e.Message);
        }
        Notify();
    }

    // MARK: - Registration

    public void Apply(SipSettings newSettings)
    {
        // Settings are stored even when incomplete; incomplete settings unregister, which also
        // fails waiting jobs.
        Settings = newSettings;
        _store.Save(newSettings);
        if (newSettings.IsComplete) Register();
        else Unregister();
        Notify();
    }

    public void Register()
    {
        if (!_engine.IsRunning || !Settings.IsComplete) return;
        // Any earlier account is removed first, so each call replaces the account with a new id;
        // the result arrives later as a RegStateEvent.
        RemoveAccount();
        var config = Settings.AccountConfig with { RegTimeoutSeconds = RegistrationSeconds };
        try
        {
            _accId = _engine.AddAccount(config);
            // Registering only means the request was sent; HandleRegState sets the real outcome.
            Registration = RegistrationState.RegisteringState;
            AddLog($"Registriere {Settings.DisplayAddress} ({Settings.Transport.Key().ToUpperInvariant()})");
        }
        catch (SipEngineException e)
        {
            Registration = new RegistrationState.Failed(e.Code, e.Message);
            AddLog("Konto konnte nicht angelegt werden: " + e.Message);
        }
        Notify();
    }

    public void Unregister()
    {
        RemoveAccount();
        Registration = RegistrationState.UnregisteredState;
        // Every queued job fails with this reason and the prefill is dropped.
        WartendeAuftraegeAufgeben("SIP-Konto entfernt", vorbelegungBehalten: false);
        Notify();
    }

    public void ForgetSettings()
    {
        // Unregister fails waiting jobs before the store and the settings are cleared.
        Unregister();
        _store.Clear();
        Settings = new SipSettings();
        Notify();
    }

    private void RemoveAccount()
    {
        // Removal errors are swallowed; the id is cleared either way.
        if (_accId is { } id)
        {
            TryEngine(() => _engine.RemoveAccount(id));
            _accId = null;
        }
    }

    public void SetNichtStoeren(bool an)
    {
        // Repeated calls with the same value neither log nor notify.
        if (NichtStoeren == an) return;
        NichtStoeren = an;
        AddLog(an ? "Nicht stoeren ein: eingehende Anrufe werden abgewiesen" : "Nicht stoeren aus");
        Notify();
    }

    public void CallbackRequested(string? handle)
    {
        // With no calls and registration it dials at once. Otherwise the number is kept as
        // CallbackNumber, and null is accepted and stored as is.
        if (_calls.Count == 0 && Registration.IsRegistered)
        {
            Dial(handle);
            return;
        }
        CallbackNumber = handle;
        Notify();
    }

    // MARK: - Waehlauftrag

    // Nur mit Konto, ohne wartenden Auftrag und mit freier Leitung.
    private bool KannWaehlauftragAnnehmen
    {
        get
        {
            // KannWaehlauftragAnnehmen above refuses while any job is queued, so only one job
            // waits at a time through this path. Unregistered, it accepts only with no calls,
            // because the job will queue; registered, CanStartSecondCall decides.
            if (_accId is null || !Settings.IsComplete || _wartendeWaehlauftraege.Count > 0) return false;
            if (!IstRegistriert) return _calls.Count == 0;
            return CanStartSecondCall;
        }
    }

    /// <summary>
    /// Registered but suspended does not count, so a job then queues and wakes the engine.
    /// </summary>
    private bool IstRegistriert => Registration.IsRegistered && !_engine.IsSuspended;

    private void StarteWaehlauftrag(Waehlauftrag.Waehlauftrag auftrag)
    {
        // The account and settings are checked again, because they may have changed since the
        // manager asked.
        if (_accId is null || !Settings.IsComplete)
        {
            Waehlauftraege.Fehlgeschlagen(auftrag.Id, "Kein SIP-Konto");
            return;
        }

        if (IstRegistriert)
        {
            WaehleAuftrag(auftrag);
            return;
        }

        // The prefill shows the job and marks it automatic, so WaehleVorbelegung can still start
        // it as a job.
        _wartendeWaehlauftraege.Add(auftrag);
        WaehlauftragVorbelegung = new WaehlauftragVorbelegung(
            auftrag, true, "Wartet auf die SIP-Registrierung, der Anruf startet dann automatisch.");

        // Schlafend oder noch nicht registriert: die Registrierung anstossen.
        if (_engine.IsSuspended)
        {
            // A sleeping engine is woken, and the state shows Registering until the engine
            // answers.
            _engine.Suspend(false);
            Registration = RegistrationState.RegisteringState;
        }
        else if (_accId is { } accId && Registration is not RegistrationState.Registering)
        {
            // A registration is triggered only if none is in flight, so a second job does not send
            // another request; a refused request is logged and leaves the state as it was.
            if (TryEngine(() => _engine.SetRegistration(accId, true), operation: "Registrierung"))
                Registration = RegistrationState.RegisteringState;
        }

        AddLog($"Waehlauftrag wartet auf Registrierung (bis {(int)WaehlauftragRegistrierungTimeout.TotalSeconds} s)");
        Notify();

        // One deadline covers all queued jobs, so a later job does not extend it.
        if (_waehlauftragFrist is not null) return; // Laeuft schon
        var quelle = new CancellationTokenSource();
        _waehlauftragFrist = quelle;
        _ = FristAsync(quelle.Token);
    }

    private async Task FristAsync(CancellationToken ct)
    {
        try
        {
            // The delay uses the TimeProvider, so a fake clock can expire the deadline.
            await Task.Delay(WaehlauftragRegistrierungTimeout, _time, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // On expiry, all queued jobs fail, but the prefill is kept as a manual option.
        _waehlauftragFrist = null;
        WartendeAuftraegeAufgeben($"SIP-Registrierung nicht innerhalb von {(int)WaehlauftragRegistrierungTimeout.TotalSeconds} s", vorbelegungBehalten: true);
    }

    private void WaehlauftragBeendet(int callId)
    {
        // Called on every disconnect; only calls that came from a job have an entry.
        if (_auftragByCall.Remove(callId, out var auftragId))
            Waehlauftraege.Abgebrochen(auftragId, "Gespraech beendet");
    }

    private void WaehleAuftrag(Waehlauftrag.Waehlauftrag auftrag)
    {
        // A job the manager no longer reports as open is skipped without any report.
        if (!Waehlauftraege.IstOffen(auftrag.Id)) return;

        // A busy line reports the job as aborted, not failed.
        if (!CanStartSecondCall)
        {
            Waehlauftraege.Abgebrochen(auftrag.Id, "Geraet belegt");
            return;
        }
        StartCall(auftrag.ZielNummer, auftrag.Id);
    }

    private void RegistrierungFuerWaehlauftraege()
    {
        if (_wartendeWaehlauftraege.Count == 0) return;
        // The copy and Clear come before dialing. With two queued jobs, the first call is then
        // still in Calling, so CanStartSecondCall refuses the second, which is aborted as busy.
        WartezeitBeenden();
        var wartende = _wartendeWaehlauftraege.ToArray();
        _wartendeWaehlauftraege.Clear();
        foreach (var a in wartende) WaehleAuftrag(a);
    }

    private void RegistrierungFehltFuerWaehlauftraege(int code, string reason)
    {
        // Nothing to do without waiting jobs or without an account.
        if (_wartendeWaehlauftraege.Count == 0 || _accId is not { } accId) return;

        // Hinweis nachziehen, die Frist aber nicht zuruecksetzen, sonst verlaengert jede fehlgeschlagene
        // Registrierung die Wartezeit.
        if (WaehlauftragVorbelegung is { Automatisch: true } v)
            WaehlauftragVorbelegung = v with { Hinweis = $"Registrierung fehlgeschlagen ({code} {reason}), neuer Versuch ..." };

        // At most one retry is scheduled; the running one serves every further failure.
        if (_waehlauftragNeuRegistrieren is not null) return; // Erledigt der laufende Versuch
        var quelle = new CancellationTokenSource();
        _waehlauftragNeuRegistrieren = quelle;
        _ = NeuRegistrierenAsync(accId, quelle.Token);
    }

    private async Task NeuRegistrierenAsync(int accId, CancellationToken ct)
    {
        try
        {
            await Task.Delay(WaehlauftragRegistrierungRetry, _time, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _waehlauftragNeuRegistrieren = null;
        // After the pause the retry is dropped if the queue is empty, the engine sleeps, or
        // Register has since replaced the account id.
        if (_wartendeWaehlauftraege.Count == 0 || _engine.IsSuspended || _accId != accId) return;

        if (!TryEngine(() => _engine.SetRegistration(accId, true), operation: "Waehlauftrag: Registrierung")) return;
        Registration = RegistrationState.RegisteringState;
        AddLog("Waehlauftrag: Registrierung erneut angestossen");
        Notify();
    }

    private void WartendeAuftraegeAufgeben(string grund, bool vorbelegungBehalten)
    {
        // Both timers are stopped first, so the deadline task cannot fail the same jobs again.
        WartezeitBeenden();
        var wartende = _wartendeWaehlauftraege.ToArray();
        _wartendeWaehlauftraege.Clear();
        foreach (var a in wartende)
            Waehlauftraege.Fehlgeschlagen(a.Id, grund);

        if (wartende.Length > 0) AddLog("Waehlauftrag aufgegeben: " + grund);
        // false drops the prefill. true keeps it, but turns it into a manual option only when jobs
        // were actually given up.
        if (!vorbelegungBehalten)
            WaehlauftragVorbelegung = null;
        else if (wartende.Length > 0 && WaehlauftragVorbelegung is { } v)
            // Die manuelle Vorbelegung bleibt, aber nicht mehr als automatischer Start
            WaehlauftragVorbelegung = v with
            {
                Automatisch = false,
                Hinweis = $"Automatischer Start nicht moeglich ({grund}). Sobald die Registrierung steht: „Anruf taetigen“."
            };

        Notify();
    }

    private void WartezeitBeenden()
    {
        // Cancelled tasks leave their delay through the OperationCanceledException catch and
        // return without touching any state.
        _waehlauftragFrist?.Cancel();
        _waehlauftragFrist = null;
        _waehlauftragNeuRegistrieren?.Cancel();
        _waehlauftragNeuRegistrieren = null;
    }

    public void WaehleVorbelegung()
    {
        if (WaehlauftragVorbelegung is not { } v) return;
        // An automatic, still open job starts as a job only while registered; it is taken off the
        // queue first so the registration path does not start it a second time.
        if (v.Automatisch && Waehlauftraege.IstOffen(v.Auftrag.Id) && IstRegistriert)
        {
            // Aus der Warteschlange, damit der Auftrag nicht doppelt startet
            _wartendeWaehlauftraege.RemoveAll(a => a.Id == v.Auftrag.Id);
            if (_wartendeWaehlauftraege.Count == 0) WartezeitBeenden();
            WaehleAuftrag(v.Auftrag);
        }
        else
        {
            // Otherwise the number is dialled as a plain call with the chosen outgoing number and
            // without the job header; Dial does nothing when not registered, but the prefill is
            // cleared anyway.
            WaehlauftragVorbelegung = null;
            Dial(v.Auftrag.ZielNummer);
        }
        Notify();
    }

    public void VerwerfeVorbelegung()
    {
        // The prefill is cleared and the UI told before the queue is checked.
        if (WaehlauftragVorbelegung is not { } v) return;
        WaehlauftragVorbelegung = null;
        Notify();

        // Vor der Registrierung: den Auftrag auch aus der Warteschlange nehmen
        if (!_wartendeWaehlauftraege.Any(a => a.Id == v.Auftrag.Id)) return;
        // A job still queued is removed, the timers stop once the queue is empty, and the manager
        // is told it was aborted.
        _wartendeWaehlauftraege.RemoveAll(a => a.Id == v.Auftrag.Id);
        if (_wartendeWaehlauftraege.Count == 0) WartezeitBeenden();
        Waehlauftraege.Abgebrochen(v.Auftrag.Id, "Vom Nutzer verworfen");
    }

    // MARK: - Direct methods (calls)

    public static string NormalizeNumber(string input) =>
        new(input.Where(ch => !char.IsWhiteSpace(ch) && ch != '-' && ch != '/').ToArray());

    /// <summary>
    /// Outside TelefonKi settings only the standard number is offered.
    /// </summary>
    public IReadOnlyList<AusgehendeRufnummer> AusgehendeRufnummerOptionen =>
        Settings.Source != SipSettingsSource.TelefonKi
            ? new[] { Telefonie.AusgehendeRufnummer.Standard }
            : Telefonie.AusgehendeRufnummer.Optionen(Account.AusgehendeRufnummern);

    public void SetAusgehendeRufnummer(AusgehendeRufnummer auswahl)
    {
        // Repeated calls with the same value do not notify.
        if (AusgehendeRufnummer == auswahl) return;
        AusgehendeRufnummer = auswahl;
        Notify();
    }

    // Eine nicht mehr freigegebene Rufnummer faellt auf den Standard zurueck.
    private void AusgehendeRufnummerAbgleichen()
    {
        // Raises no Notify itself; the Account.Changed handler notifies right after.
        if (AusgehendeRufnummer.Art == AusgehendeRufnummerArt.Standard) return;
        if (Settings.Source == SipSettingsSource.TelefonKi && AusgehendeRufnummer.Erlaubt(Account.AusgehendeRufnummern)) return;
        AddLog("Ausgehende Rufnummer nicht mehr freigegeben, Standard");
        AusgehendeRufnummer = Telefonie.AusgehendeRufnummer.Standard;
    }

    public void Dial(string? input)
    {
        // NormalizeNumber drops whitespace, '-' and '/', so "030 / 123-45" becomes "03012345". An
        // empty result, no registration, or a refused second call ends without a log.
        var norm = NormalizeNumber(input ?? "");
        if (norm.Length == 0 || !Registration.IsRegistered || !CanStartSecondCall) return;
        // FreigegebeneAusgehendeRufnummer checks the permission again at dial time, and StartCall
        // adds the CLI header only when its value is not null.
        StartCall(norm, null, FreigegebeneAusgehendeRufnummer().HeaderWert);
    }

    private AusgehendeRufnummer FreigegebeneAusgehendeRufnummer()
    {
        // Only TelefonKi settings with a number still allowed by the account keep the user's
        // choice.
        if (Settings.Source == SipSettingsSource.TelefonKi && AusgehendeRufnummer.Erlaubt(Account.AusgehendeRufnummern))
            return AusgehendeRufnummer;
        // A withdrawn choice is reset to standard and logged; a standard choice returns without a
        // log.
        if (AusgehendeRufnummer.Art != AusgehendeRufnummerArt.Standard)
        {
            AddLog("Ausgehende Rufnummer nicht mehr freigegeben, Standard");
            AusgehendeRufnummer = Telefonie.AusgehendeRufnummer.Standard;
        }
        return Telefonie.AusgehendeRufnummer.Standard;
    }

    private void StartCall(string handle, Guid? auftragId, string? freieNummer = null)
    {
        // Without an account only a job-started call reports failure; a manual dial just returns.
        if (_accId is not { } accId)
        {
            if (auftragId is { } id) StartCallFailed(id, "Kein SIP-Konto");
            return;
        }

        // Starting a new call clears any earlier failure hint.
        SetAnrufHinweis(null);

        // Das aktive Gespraech halten, bevor der neue Anruf startet
        ActiveCall? held = null;
        var active = ActiveCall;
        // A connected, unheld active call is held first; if that fails, the new call is not
        // placed.
        if (active is { IsConnected: true, OnHold: false })
        {
            if (!TryEngine(() => _engine.Hold(active.Id), operation: "Halten"))
            {
                if (auftragId is { } id) StartCallFailed(id, "Gespraech konnte nicht gehalten werden");
                return;
            }
            Update(active.Id, a => a with { OnHold = true });
            held = active;
        }

        // The target is built as sip:<handle>@<Settings.Domain>.
        var remoteUri = "sip:" + handle + "@" + Settings.Domain;

        // Der Waehlauftrag reist als X-Evvinia-Waehlauftrag-Header im INVITE mit. Er wird nur gesetzt, wenn der
        // Anruf von einem Waehlauftrag stammt.
        var headers = new List<string>();
        // The job header is added only for job-started calls, and the CLI header only when an
        // outgoing number is given.
        if (auftragId is { } kopfAuftragId) headers.Add("X-Evvinia-Waehlauftrag: " + Waehlauftrag.Waehlauftrag.IdText(kopfAuftragId));
        if (freieNummer is not null) headers.Add(Telefonie.AusgehendeRufnummer.SipHeader + ": " + freieNummer);

        int callId;
        try
        {
            // Audio is switched on before MakeCall; on failure it is switched off again only if no
            // call remains.
            _engine.SetAudioActive(true);
            callId = _engine.MakeCall(accId, remoteUri, headers);
        }
        catch (SipEngineException e)
        {
            AddLog("Anruf konnte nicht gestartet werden: " + e.Message);
            if (auftragId is { } fehlgeschlagenId) StartCallFailed(fehlgeschlagenId, e.Message);

            // Das gehaltene Gespraech wieder aufnehmen
            if (held is not null && TryEngine(() => _engine.Unhold(held.Id), operation: "Halten aufheben"))
                Update(held.Id, h => h with { OnHold = false });

            if (_calls.Count == 0) _engine.SetAudioActive(false);
            Notify();
            return;
        }

        // The new call starts in Calling; InCallChanged(true) fires only when it is the first
        // call.
        _calls.Add(NeuesGespraech(callId, remoteUri, CallState.Calling, incoming: false));
        var teile = new List<string>();
        if (auftragId is { } gestartetId)
        {
            // The call id is linked to the job for WaehlauftragBeendet, and the prefill for this
            // job is consumed.
            _auftragByCall[callId] = gestartetId;
            Waehlauftraege.Gestartet(gestartetId);
            if (WaehlauftragVorbelegung?.Auftrag.Id == gestartetId) WaehlauftragVorbelegung = null;
            teile.Add("Waehlauftrag");
        }

        if (freieNummer is not null) teile.Add("ausgehende Rufnummer gewaehlt");
        AddLog(teile.Count > 0
            ? $"Rufe {handle} an ({string.Join(", ", teile)})"
            : "Rufe " + handle + " an");
        if (_calls.Count == 1) InCallChanged?.Invoke(true);
        Notify();
    }

    // Ein Waehlauftrag, der im Anrufaufbau scheitert, wird als fehlgeschlagen gemeldet.
    private void StartCallFailed(Guid auftragId, string reason)
    {
        // The prefill stays but is no longer automatic, so a later WaehleVorbelegung dials it by
        // hand through Dial.
        Waehlauftraege.Fehlgeschlagen(auftragId, reason);
        if (WaehlauftragVorbelegung is { } v && v.Auftrag.Id == auftragId)
            WaehlauftragVorbelegung = v with
            {
                Automatisch = false,
                Hinweis = "Anruf konnte nicht gestartet werden (" + reason + "). Erneut mit „Anruf taetigen“."
            };
    }

    /// Das klingelnde Gespraech annehmen.
    public void Answer()
    {
        if (RingingCall is { } ringing) Answer(ringing);
    }

    public void Answer(ActiveCall c)
    {
        // Only a ringing incoming call can be answered.
        if (!c.IsRingingIncoming) return;

        // Ein laufendes Gespraech vorher halten
        var active = ActiveCall;
        if (active is { IsConnected: true })
        {
            // A connected active call is held first; if hold fails, nothing is answered.
            if (!TryEngine(() => _engine.Hold(active.Id), operation: "Halten")) { Notify(); return; }
            Update(active.Id, a => a with { OnHold = true });
        }

        _engine.SetAudioActive(true);
        if (TryEngine(() => _engine.Answer(c.Id), operation: "Annehmen"))
        {
            AddLog("Anruf angenommen");
            // The ringtone stops only after a successful answer and keeps playing if Answer
            // throws.
            StopRinging();
        }
        Notify();
    }

    public void Hangup()
    {
        if (Call is { } c) Hangup(c);
    }

    public void Hangup(ActiveCall c)
    {
        // EndedByUser is set before the engine call, so the Disconnected handling reports neither
        // a missed call nor a failure hint.
        Update(c.Id, a => a with { EndedByUser = true });
        // A ringing incoming call is declined with 486 Busy Here; any other call ends with 200.
        TryEngine(() => _engine.Hangup(c.Id, c.IsRingingIncoming ? 486 : 200), operation: "Auflegen");
        Notify();
    }

    public void RejectWaiting()
    {
        if (WaitingCall is { } c) Hangup(c);
    }

    /// Stummschalten.
    public void ToggleMute()
    {
        // Mutes the active call, otherwise whatever Call returns; the flag changes only if the
        // engine accepts it.
        var c = ActiveCall ?? Call;
        if (c is null) return;
        var muted = !c.Muted;
        if (TryEngine(() => _engine.SetMute(c.Id, muted), operation: "Stummschalten"))
            Update(c.Id, a => a with { Muted = muted });
        Notify();
    }

    /// Halten.
    public void ToggleHold()
    {
        var c = Call;
        // Only a connected call can be held or resumed.
        if (c is null || !c.IsConnected) return;
        SetHeld(c.Id, !c.OnHold);
        Notify();
    }

    private void SetHeld(int callId, bool held)
    {
        if (TryEngine(() =>
        {
            if (held) _engine.Hold(callId); else _engine.Unhold(callId);
        }, operation: held ? "Halten" : "Halten aufheben"))
        {
            // The model follows only a successful engine call; a later CallMediaStateEvent
            // overwrites OnHold with the engine's view.
            Update(callId, c => c with { OnHold = held });
        }
    }

    public void SwapCalls()
    {
        // Holds the active call before resuming the held one, and only while CanSwap allows it.
        if (!CanSwap || ActiveCall is not { } active || HeldCall is not { } held) return;
        SetHeld(active.Id, true);
        SetHeld(held.Id, false);
        Notify();
    }

    public void Transfer(string input)
    {
        var norm = NormalizeNumber(input);
        // Blind transfer of the current call to the normalised number; the outcome arrives later
        // as TransferStatusEvent.
        if (norm.Length == 0 || Call is not { IsConnected: true, Transferring: false } target) return;

        try
        {
            _engine.Transfer(target.Id, "sip:" + norm + "@" + Settings.Domain);
            // Transferring blocks another transfer and a swap until a failure clears it.
            Update(target.Id, c => c with { Transferring = true });
            AddLog($"Weiterleitung von {target.DisplayName} an {norm} angestossen");
        }
        catch (SipEngineException e)
        {
            AddLog("Weiterleitung fehlgeschlagen: " + e.Message);
        }
        Notify();
    }

    public void TransferAttended()
    {
        // Connects the held call with the active one; both are marked as transferring.
        if (!CanTransferAttended || ActiveCall is not { } active || HeldCall is not { } held) return;

        try
        {
            _engine.TransferAttended(held.Id, active.Id);
            Update(held.Id, c => c with { Transferring = true });
            Update(active.Id, c => c with { Transferring = true });
            AddLog("Verbinde " + held.DisplayName + " mit " + active.DisplayName);
        }
        catch (SipEngineException e)
        {
            AddLog("Verbinden fehlgeschlagen: " + e.Message);
        }
        Notify();
    }

    public void SendDtmf(string digit)
    {
        var c = ActiveCall;
        // DTMF goes only to a connected active call, and failures are logged.
        if (c is null || !c.IsConnected) return;
        TryEngine(() => _engine.SendDtmf(c.Id, digit), operation: "DTMF");
    }

    // MARK: - Ereignisse aus dem SIP-Kern

    private void Handle(SipEvent ev)
    {
        // Every event, handled or not, ends in Notify below.
        switch (ev)
        {
            case EngineStateEvent e:
                AddLog("Engine: " + e.State);
                break;
            case RegStateEvent e:
                HandleRegState(e);
                break;
            case IncomingCallEvent e:
                HandleIncoming(e);
                break;
            case CallStateEvent e:
                HandleCallState(e);
                break;
            case CallMediaStateEvent e:
                // Media events overwrite both hold flags, so after a media change the engine
                // decides the hold state.
                Update(e.CallId, c => c with { OnHold = e.LocalHold, RemoteHold = e.RemoteHold });
                AddLog($"Medien Gespraech {e.CallId}: Audio {(e.AudioActive ? "aktiv" : "inaktiv")}"
                       + (e.LocalHold ? ", gehalten" : "")
                       + (e.RemoteHold ? ", von Gegenseite gehalten" : ""));
                break;
            case TransferStatusEvent e:
                HandleTransferStatus(e);
                break;
            case TransferRequestEvent e:
                AddLog($"Gespraech {e.CallId} wird von der Gegenseite weitergeleitet an {e.DstUri}");
                break;
            case DtmfEvent e:
                AddLog("DTMF empfangen: " + e.Digit);
                break;
            case LogEvent e:
                // Only engine log lines at level 2 or below reach the connection log; in PJSIP
                // lower numbers are more severe.
                if (e.Level <= 2) AddLog(e.Msg);
                break;
            case ErrorEvent e:
                AddLog($"Fehler: {e.Title} {e.Status} {e.Reason}");
                break;
            case IpChangeEvent e:
                if (e.Done) AddLog(e.Status == 0 ? "Netzwechsel abgeschlossen" : $"Netzwechsel mit Fehler {e.Status}");
                break;
        }
        Notify();
    }

    private void HandleRegState(RegStateEvent e)
    {
        // 2xx while active means registered. 2xx while inactive, or code 0, means unregistered,
        // for example 200 after an unregister. Any other code, for example 403, is a failure.
        if (e.Active && e.StatusCode / 100 == 2)
        {
            Registration = RegistrationState.RegisteredState;
            AddLog("Registriert als " + e.Uri);
            // A successful registration starts the waiting jobs.
            RegistrierungFuerWaehlauftraege();
        }
        else if (e.StatusCode / 100 == 2 || e.StatusCode == 0)
        {
            Registration = RegistrationState.UnregisteredState;
        }
        else
        {
            Registration = new RegistrationState.Failed(e.StatusCode, e.Reason);
            AddLog($"Registrierung fehlgeschlagen: {e.StatusCode} {e.Reason}");
            RegistrierungFehltFuerWaehlauftraege(e.StatusCode, e.Reason);
            // Rejections are reported to the account only for settings that came from TelefonKi.
            if (Settings.Source == SipSettingsSource.TelefonKi)
                Account.SipRegistrationRejected(e.StatusCode);
        }
    }

    private void HandleIncoming(IncomingCallEvent e)
    {
        // A new incoming call clears an earlier failure hint and gives the contacts a chance to
        // refresh.
        SetAnrufHinweis(null);
        _kontakte?.BeiBedarfAktualisieren();
        var incoming = NeuesGespraech(e.CallId, e.RemoteUri, CallState.Incoming, incoming: true);

        // Under do-not-disturb the id is remembered, so HandleCallState drops its later events and
        // it is never counted as missed; the call list records it as rejected.
        if (NichtStoeren)
        {
            AddLog("Nicht stoeren: Anruf von " + incoming.DisplayName + " abgewiesen (besetzt)");
            _stillAbgewiesen.Add(incoming.Id);
            TryEngine(() => _engine.Hangup(incoming.Id, 486));
            _anrufliste?.Eintragen(AnrufArt.Abgewiesen, incoming);
            return;
        }

        // Ein dritter Anruf oder ein zweiter klingelnder wird abgewiesen
        if (_calls.Count >= MaxCalls || RingingCall is not null)
        {
            // A third call, or a second one while one rings, is declined with 486 and listed as
            // rejected.
            AddLog("Weiterer Anruf von " + incoming.DisplayName + " abgewiesen (besetzt)");
            TryEngine(() => _engine.Hangup(incoming.Id, 486));
            _anrufliste?.Eintragen(AnrufArt.Abgewiesen, incoming);
            return;
        }

        _calls.Add(incoming);
        // A cleaned ringtone of null falls back to "standard" when played.
        var ringtone = Klingelton.Bereinigen(e.Ringtone);
        AddLog((_calls.Count > 1 ? "Anklopfen: " + incoming.DisplayName : "Eingehender Anruf von " + incoming.DisplayName)
               + " (Klingelton " + Klingelton.Name(ringtone) + ")");
        // Only the sole call starts the ringtone and InCallChanged; a waiting second call raises
        // only IncomingRinging.
        if (_calls.Count == 1)
        {
            _ringtone.Play(ringtone ?? Klingelton.Standard);
            _ringingFor = incoming.Id;
            InCallChanged?.Invoke(true);
        }
        IncomingRinging?.Invoke(incoming);
    }

    private void HandleCallState(CallStateEvent e)
    {
        var id = e.CallId;

        // Ein still abgewiesener Anruf wird nie angenommen. Sein Ende ist keine Nachricht.
        if (_stillAbgewiesen.Contains(id))
        {
            // Events of a silently rejected call are dropped, and its id is forgotten once it
            // reaches Null or Disconnected.
            if (e.State is CallState.Null or CallState.Disconnected) _stillAbgewiesen.Remove(id);
            return;
        }

        // A state event for an id not in the list, unless it is an end state, adds that call and
        // clears the failure hint.
        if (CallWith(id) is null && e.State is not (CallState.Disconnected or CallState.Null))
        {
            SetAnrufHinweis(null);
            _calls.Add(NeuesGespraech(id, e.RemoteUri, e.State, e.Incoming));
        }

        var c = CallWith(id);
        if (c is null) return;

        switch (e.State)
        {
            case CallState.Disconnected:
                AddLog($"Gespraech mit {c.DisplayName} beendet ({e.LastStatus} {e.LastReason})");
                WaehlauftragBeendet(id);

                if (!c.Incoming)
                {
                    // An outgoing call that never connected and was not hung up by the user gets a
                    // hint and a notification only when AnrufFehler yields a text for its status.
                    if (!c.ConnectedAt.HasValue && !c.EndedByUser && AnrufFehler.Text(e.LastStatus, e.LastReason) is { } fehler)
                    {
                        // Ausgehender Anruf ist nicht zustande gekommen.
                        var name = c.DisplayName;
                        SetAnrufHinweis(new AnrufHinweis(Guid.NewGuid(), fehler, name));
                        _notifier.AnrufFehlgeschlagen(fehler, name);
                        AddLog($"Ausgehender Anruf an {name} nicht zustande gekommen: {fehler}");
                    }
                }

                // Incoming and never connected: missed unless the user ended it or the status is
                // 200. A ringing call the user declines therefore counts as rejected. Connected
                // calls are listed as incoming or outgoing.
                if (c.Incoming && !c.ConnectedAt.HasValue && !c.EndedByUser && e.LastStatus != 200)
                {
                    _notifier.MissedCall(c.Handle, c.DisplayName, _time.GetUtcNow());
                    _anrufliste?.Eintragen(AnrufArt.Verpasst, c);
                }
                else if (c.Incoming && !c.ConnectedAt.HasValue)
                {
                    _anrufliste?.Eintragen(AnrufArt.Abgewiesen, c);
                }
                else
                {
                    _anrufliste?.Eintragen(c.Incoming ? AnrufArt.Eingehend : AnrufArt.Ausgehend, c);
                }

                _notifier.ClearIncomingCall(id);
                // Removing the call also silences its ringtone through StopRingingIfNeeded.
                Remove(id);

                // The last call gone switches audio off. A single remaining held call is resumed
                // unless it is in a transfer.
                if (_calls.Count == 0)
                {
                    _engine.SetAudioActive(false);
                    InCallChanged?.Invoke(false);
                }
                else if (HeldCall is { } held && _calls.Count == 1 && !held.Transferring)
                {
                    // Verbleibendes Gespraech aufnehmen
                    SetHeld(held.Id, false);
                }
                Waehlauftraege.Gelegenheit(); // eine Leitung ist frei geworden
                return;

            case CallState.Early:
                // Early is not stored for an incoming call, which keeps its earlier state.
                if (c.Incoming) return;
                break;

            case CallState.Confirmed:
                // ConnectedAt is set only on the first Confirmed; later Confirmed events keep it.
                if (c.ConnectedAt is null)
                {
                    c = c with { ConnectedAt = _time.GetUtcNow() };
                    AddLog("Verbunden mit " + c.DisplayName);
                    if (c.Incoming) _notifier.ClearIncomingCall(id);
                }
                break;
        }

        // The new state is written back last, and the ringtone stops once the ringing call has
        // left ringing.
        c = c with { State = e.State };
        Update(id, _ => c);
        StopRingingIfNeeded();
    }

    private void HandleTransferStatus(TransferStatusEvent e)
    {
        if (CallWith(e.CallId) is not { } c) return;
        var code = e.StatusCode;
        // 1xx is progress, for example 180; 2xx is only logged, and Transferring stays set.
        if (code is >= 100 and < 200)
        {
            // Laufend, z. B. 100 Trying, 180 Ringing
            AddLog($"Weiterleitung von {c.DisplayName}: {e.StatusCode} {e.Reason}");
        }
        else if (code is >= 200 and < 300)
        {
            // Erfolgreich
            AddLog("Weiterleitung von " + c.DisplayName + " erfolgreich");
        }
        else if (e.IsFinal || e.StatusCode >= 400)
        {
            // Endgueltig gescheitert
            AddLog($"Weiterleitung von {c.DisplayName} fehlgeschlagen: {e.StatusCode} {e.Reason}");
            Update(e.CallId, x => x with { Transferring = false });
            if (c.OnHold && _calls.Count == 1) SetHeld(e.CallId, false);
        }
    }

    private void StopRingingIfNeeded()
    {
        // Silences only when the call the ringtone plays for is gone or no longer ringing.
        if (_ringingFor is { } id)
        {
            var c = CallWith(id);
            if (c is null || !c.IsRingingIncoming) StopRinging();
        }
    }

    private void StopRinging()
    {
        if (_ringingFor is null) return;
        _ringingFor = null;
        _ringtone.Silence();
    }

    /// <summary>
    /// Catches only SipEngineException and returns false; other exceptions propagate. The failure
    /// is logged only when an operation name is given.
    /// </summary>
    private bool TryEngine(Action action, string? operation = null)
    {
        try
        {
            action();
            return true;
        }
        catch (SipEngineException e)
        {
            if (operation is not null) AddLog(operation + " fehlgeschlagen: " + e.Message);
            return false;
        }
    }

    public void AddLog(string line)
    {
        // Lines get the local time as HH:mm:ss and go in at index 0, so the newest is first.
        var t = _time.GetLocalNow().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        _log.Insert(0, t + "  " + line);
        if (_log.Count > MaxLog) _log.RemoveRange(MaxLog, _log.Count - MaxLog);
        // Each log line notifies on its own, so one event can raise Changed several times.
        Notify();
    }
}
