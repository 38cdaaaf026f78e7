/*
 * Keeps one long-lived link between the softphone host and a cloud telephony account. At
 * construction it restores a stored session. It signs in by password, or by polling a pairing code
 * until the dashboard decides, then provisions the device and reports SIP credentials through
 * events. Session, Phase, Status and LastProvisionedAt are shared state, and changes go through
 * Store, SetPhase, Detach or HandleFailure so that Changed and SessionChanged fire. Server calls
 * go through CallFunctionAsync, RpcAsync or SelectAsync, which renew a near-expired session via
 * RenewAsync, where concurrent callers share one refresh. Background provisioning from Resume or
 * SIP rejections is chained by ScheduleProvision, so runs never overlap and each new request
 * cancels the one queued before it.
 */
using System.Text.Json;
using BrateLin.Abstractions;
using BrateLin.Sip;

namespace BrateLin.TelefonKi;

/// <summary>
/// Kopplung eines Softphone-Hosts (PC oder Handy) an ein telefon.ki-Konto.
///
/// Anmeldung per E-Mail + Passwort (<see cref="SignInAsync"/>) **oder** per
/// Kopplungscode (<see cref="SignInWithCodeAsync"/>), den das telefon.ki-Dashboard
/// freigibt.
///
/// Nach der Anmeldung holt das Konto Nummer und Zugangsdaten per
/// <c>softphone-provision</c>. Das Ergebnis wird ueber
/// <see cref="SipSettingsReceived"/> gemeldet.
///
/// Die Instanz lebt ueber den gesamten Programmlauf: Abmeldung und Anmeldung wechseln
/// nur <see cref="Session"/>, nicht die Instanz.
///
/// ## Offline und Widerruf
///
/// <see cref="Resume()"/> wird bei App-Start aufgerufen: die Provisionierung wird nachgeholt,
/// oder nur der Status abgefragt, wenn sie gerade erst lief. Weist die SIP-Registrierung mit
/// 401/403 zurueck (<see cref="SipRegistrationRejected"/>), holt das Konto die Zugangsdaten
/// neu - hoechstens einmal je <see cref="ReprovisionCooldown"/>.
/// </summary>
public sealed class TelefonKiAccount
{
    /// <summary>
    /// Keys in the secure store: the session is kept as JSON under the first, the generated device
    /// id under the second.
    /// </summary>
    private const string SessionItem = "telefonki.session";
    private const string DeviceIdItem = "telefonki.geraete_id";
    /// <summary>
    /// Minimum gap between provisioning runs for Resume and SipRegistrationRejected. Example:
    /// provisioned 90 seconds ago, so a 401 is ignored because 90 is less than 120.
    /// </summary>
    public static readonly TimeSpan ReprovisionCooldown = TimeSpan.FromSeconds(120);

    private readonly TelefonKiClient _client;
    private readonly ISecureStore _secure;
    private readonly IDeviceInfo _device;
    private readonly TimeProvider _time;
    /// <summary>
    /// Tail of the chain built by ScheduleProvision; the next scheduled run awaits it before
    /// starting.
    /// </summary>
    private Task? _provisionTask;
    /// <summary>
    /// Token of the most recently scheduled run; cancelled by SignOutAsync, Detach and the next
    /// ScheduleProvision.
    /// </summary>
    private CancellationTokenSource? _provisionCts;
    /// <summary>
    /// Set only while a pairing code is being polled, so KopplungAbbrechen and Detach can stop that
    /// poll.
    /// </summary>
    private CancellationTokenSource? _kopplungCts;
    /// <summary>
    /// In-flight token refresh that concurrent RenewAsync callers join; cleared when it finishes.
    /// </summary>
    private Task<TelefonKiSession>? _refreshTask;

    public TelefonKiSession? Session { get; private set; }
    public SoftphoneProvisioning.Status? Status { get; private set; }
    public DateTimeOffset? LastProvisionedAt { get; private set; }

    /// <summary>
    /// Der letzte Anmeldefehler in Klartext (z. B. <c>Kopplungscode ungueltig oder
    /// abgelaufen.</c>) - das Dashboard zeigt ihn am Eingabefeld, statt nur einen
    /// Hinweis zu loggen. <c>null</c>, sobald ein Anmeldeversuch beginnt.
    /// </summary>
    public string? SignInError { get; private set; }

    /// <summary>
    /// Die zuletzt verwendete E-Mail-Adresse - hilft nach einem Fehlversuch, sie nicht
    /// erneut tippen zu muessen.
    /// </summary>
    public string? LastEmail { get; private set; }

    /// <summary>Zustandsaenderung - Ausloeser fuer Neuzeichnen/Tray/Benachrichtigung.</summary>
    public event Action? Changed;

    /// <summary>
    /// SIP-Zugangsdaten sind neu oder geaendert. Der Host uebernimmt sie in die SIP-Leitung.
    /// </summary>
    public event Action<SipSettings>? SipSettingsReceived;

    /// <summary>Die SIP-Zugangsdaten gelten nicht mehr: Abmeldung oder dauerhafte Ablehnung
    /// durch den Server (403/404/410/423).</summary>
    public event Action? SipRevoked;

    /// <summary>
    /// Die angemeldete Session hat sich geaendert - neu angemeldet, mit frischem Token
    /// ersetzt (<see cref="RenewAsync"/>), oder die Anmeldung fiel weg (<c>null</c>).
    /// </summary>
    public event Action<TelefonKiSession?>? SessionChanged;

    public bool IsSignedIn
        => Session is not null;

    public bool IsConfigured
        => _client.IsConfigured;

    public TelefonKiConfig Config
        => _client.Config;

    public string? Email
        => Session?.Email ?? LastEmail;

    public SoftphoneProvisioning.Nebenstelle? Nebenstelle
        => Status?.Nebenstelle;

    public SoftphoneProvisioning.AusgehendeRufnummern? AusgehendeRufnummern
        => Status?.AusgehendeRufnummern;

    /// <summary>
    /// Defaults to true while no status is known: before the first successful status query and
    /// after sign-out.
    /// </summary>
    public bool Beta
        => Status?.Beta ?? true;

    public System.Uri RealtimeUrl
        => _client.RealtimeUrl;

    /// <summary>
    /// The constructor switches this to Ready when a stored session is found.
    /// </summary>
    public AccountPhase Phase { get; private set; } = AccountPhase.SignedOutPhase;

    /// <summary>
    /// A no-op by default, so log calls never need a null check.
    /// </summary>
    public Action<string> Log { get; set; } = static _ => { };

    public TelefonKiAccount(TelefonKiClient client, ISecureStore secure, IDeviceInfo device, TimeProvider? time = null)
    {
        _client = client;
        _secure = secure;
        _device = device;
        _time = time ?? TimeProvider.System;
        // Session aus dem sicheren Speicher holen; das Ablaufdatum wird erst beim Anmelden
        // geprueft - Offline ist ein gueltiger, abgelaufener Session-Zustand.
        var json = _secure.Read(SessionItem);
        // A missing entry leaves the account signed out in the default phase.
        if (json is not null)
        {
            TelefonKiSession? stored = null;
            try
            {
                // A stored JSON null also yields null here and is treated like a missing session.
                stored = JsonSerializer.Deserialize<TelefonKiSession>(json);
            }
            catch (JsonException)
            {
                // Verfaelschter Speicher: als abgemeldet behandeln.
            }
            if (stored is not null)
            {
                // No events fire here, because nothing can subscribe before the constructor
                // returns.
                Session = stored;
                LastEmail = stored.Email;
                Phase = AccountPhase.ReadyPhase;
            }
        }
    }

    /// <summary>
    /// Die Geraetekennung der Kopplung - wird beim ersten Abruf erzeugt und dauerhaft
    /// gespeichert, damit die Benutzeroberflaeche das <em>eigene</em> Geraet in der
    /// Geraeteliste kennzeichnen kann.
    /// </summary>
    public string DeviceId
    {
        get
        {
            // Read from the store on every access, so if the entry is lost a new id is generated
            // and saved.
            var stored = _secure.Read(DeviceIdItem);
            if (!string.IsNullOrEmpty(stored)) return stored;
            // Format "D" gives 32 hex digits in five hyphenated groups, lower-cased here.
            stored = Guid.NewGuid().ToString("D").ToLowerInvariant();
            _secure.Write(DeviceIdItem, stored);
            return stored;
        }
    }

    /// <summary>Instanz konfigurieren - nur wenn keine Anmeldung laeuft und keine besteht.</summary>
    public void Configure(TelefonKiConfig config)
    {
        // Rejected while signed in or busy, so an existing session or attempt never runs against a
        // changed client configuration.
        if (IsSignedIn || Phase.IsBusy)
        {
            throw new InvalidOperationException("telefon.ki-Instanz kann nur abgemeldet geaendert werden.");
        }
        _client.Configure(config);
        SignInError = null;
        Changed?.Invoke();
    }

    public async Task SignInAsync(string email, string password)
    {
        // A call during another attempt returns silently and leaves that attempt's SignInError
        // alone.
        if (Phase.IsBusy) return;
        SetPhase(AccountPhase.SigningInPhase);
        SignInError = null;
        try
        {
            // Only the e-mail is trimmed; the password is passed unchanged.
            var session = await _client.SignInAsync(email.Trim(), password).ConfigureAwait(true);
            Store(session);
            Log("telefon.ki: angemeldet");
            // ProvisionAsync handles its own TelefonKiException failures, so the catch below
            // reacts to sign-in failures only.
            await ProvisionAsync("Anmeldung", CancellationToken.None).ConfigureAwait(true);
        }
        catch (TelefonKiException ex)
        {
            SetPhase(AccountPhase.SignedOutPhase);
            // Describe replaces known server statuses with user-facing text.
            SignInError = Describe(ex);
            Log("telefon.ki: Anmeldung fehlgeschlagen");
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Anmeldung ueber einen Softphone-Kopplungscode (<c>ABCD-EFGH</c>).
    ///
    /// Ablauf: den Code an <c>softphone-kopplung</c> geben, dann warten, bis er im
    /// telefon.ki-Dashboard freigegeben, abgelehnt oder abgelaufen ist. Bei Freigabe
    /// wird das gelieferte Token gegen eine Sitzung getauscht und provisioniert.
    ///
    /// <see cref="KopplungCode.Normalisieren"/> bringt die Eingabe in die Form, die das
    /// Dashboard anzeigt.
    /// </summary>
    public async Task SignInWithCodeAsync(string eingabe)
    {
        // The busy check comes before clearing SignInError, so an ongoing attempt keeps its
        // message.
        if (Phase.IsBusy) return;
        SignInError = null;
        string? code = KopplungCode.Normalisieren(eingabe);
        // Invalid input sets a message but leaves the phase unchanged; nothing is sent to the
        // server.
        if (code is null)
        {
            SignInError = "Der Kopplungscode hat acht Zeichen (z. B. ABCD-EFGH) - bitte so eingeben, wie ihn das Dashboard anzeigt.";
            Changed?.Invoke();
            return;
        }
        SetPhase(AccountPhase.SigningInPhase);
        // Eigener Abbruch, damit KopplungAbbrechen die Abfrage beenden kann.
        using var cts = new CancellationTokenSource();
        // Published so KopplungAbbrechen and Detach can reach it; the using disposes it when the
        // method ends.
        _kopplungCts = cts;
        try
        {
            var erwartet = await _client.KopplungEinreichenAsync(code, _device, cts.Token).ConfigureAwait(true);
            Log("telefon.ki: Kopplungscode eingereicht, warte auf Freigabe im Dashboard");
            // The waiting phase carries the code's expiry time.
            SetPhase(new AccountPhase.WartetAufFreigabe(erwartet.LaeuftAb));
            // The server interval is clamped to 1–30 seconds: 0 becomes 1, 60 becomes 30, 5 stays
            // 5.
            var intervall = TimeSpan.FromSeconds(Math.Clamp(erwartet.AbfrageIntervallS, 1, 30));
            KopplungErgebnis ergebnis;
            while (true)
            {
                // The wait comes before each poll, including the first, and runs on the injected
                // TimeProvider. Cancellation throws OperationCanceledException, which the outer
                // catch handles.
                await Task.Delay(intervall, _time, cts.Token).ConfigureAwait(true);
                try
                {
                    // A network failure is retried only while the code is still valid. After
                    // LaeuftAb, or for any other error kind, the exception leaves the loop and
                    // ends the attempt.
                    ergebnis = await _client.KopplungAbholenAsync(erwartet.KopplungId, erwartet.GeraeteGeheimnis, cts.Token)
                        .ConfigureAwait(true);
                }
                catch (TelefonKiException ex) when (ex.Kind == TelefonKiErrorKind.Network
                                                    && _time.GetUtcNow() < erwartet.LaeuftAb)
                {
                    // Ein einzelner Netzfehler ist noch kein Scheitern: der Code lebt bis
                    // zum Ablauf, und eine spaetere Abfrage kann ihn zustellen.
                    continue;
                }
                // A non-waiting answer is a final decision; Freigegeben below separates approval
                // from refusal or expiry.
                if (!ergebnis.Wartet)
                {
                    break;
                }
                // Checked after every still-waiting answer, so polling stops at expiry even if the
                // server keeps reporting waiting.
                if (_time.GetUtcNow() >= erwartet.LaeuftAb)
                {
                    throw TelefonKiException.Auth("Der Kopplungscode ist abgelaufen - bitte im Dashboard einen neuen erzeugen.");
                }
                // Each response may change the interval, clamped the same way.
                if (ergebnis.AbfrageIntervallS is { } n)
                {
                    intervall = TimeSpan.FromSeconds(Math.Clamp(n, 1, 30));
                }
            }
            if (ergebnis.Freigegeben)
            {
                // An approval without a token hash is raised as a network-kind error, so its
                // message gets the connection prefix.
                if (string.IsNullOrEmpty(ergebnis.TokenHash))
                {
                    throw TelefonKiException.Network("unerwartete Antwort von softphone-kopplung");
                }
                // token_hash serverseitig gegen eine Sitzung tauschen.
                var session = await _client.VerifyTokenHashAsync(ergebnis.TokenHash, ergebnis.Email ?? "", cts.Token)
                    .ConfigureAwait(true);
                // From here on, cancelling the pairing no longer affects this attempt;
                // provisioning below runs without a token.
                _kopplungCts = null;
                Store(session);
                Log("telefon.ki: per Kopplung angemeldet");
                await ProvisionAsync("Kopplung", CancellationToken.None).ConfigureAwait(true);
                return;
            }
            else
            {
                // Two known statuses get specific texts and anything else gets a generic one; all
                // end as Auth errors shown through SignInError.
                var grund = ergebnis.Status switch
                {
                    "abgelehnt" => "Die Anmeldung wurde im telefon.ki-Dashboard abgelehnt.",
                    "abgelaufen" => "Der Kopplungscode ist abgelaufen - bitte im Dashboard einen neuen erzeugen.",
                    _ => "Die Kopplung ist fehlgeschlagen - bitte im Dashboard einen neuen Code erzeugen.",
                };
                throw TelefonKiException.Auth(grund);
            }
        }
        catch (OperationCanceledException)
        {
            // Bewusster Abbruch in der Host-App: nicht als Fehler anzeigen.
            SetPhase(AccountPhase.SignedOutPhase);
            // A cancelled attempt leaves SignInError null; SetPhase has already raised Changed.
            Log("telefon.ki: Kopplung abgebrochen");
        }
        catch (TelefonKiException ex)
        {
            SetPhase(AccountPhase.SignedOutPhase);
            // Shows the exception message directly rather than passing it through Describe.
            SignInError = ex.Message;
            Log("telefon.ki: Kopplung fehlgeschlagen");
            Changed?.Invoke();
        }
        finally
        {
            // Clears the field only if it still holds this call's source, so a newer attempt's
            // source is left in place.
            if (ReferenceEquals(_kopplungCts, cts))
            {
                _kopplungCts = null;
            }
        }
    }

    /// <summary>
    /// Eine laufende Kopplungsabfrage abbrechen. Die Host-App ruft das auf, wenn sie die
    /// Anmeldung bewusst verwirft. No-Op, wenn gerade keine Abfrage laeuft.
    /// </summary>
    public void KopplungAbbrechen()
    {
        _kopplungCts?.Cancel();
    }

    public async Task SignOutAsync()
    {
        // Stops queued background provisioning before the device is revoked.
        _provisionCts?.Cancel();
        if (Session is { } session)
        {
            // While the phase is Provisioning, ProvisionAsync returns early, so no provisioning
            // can start during sign-out.
            SetPhase(AccountPhase.ProvisioningPhase);
            // Serverseitig das Geraet abmelden.
            var body = new
            {
                geraete_id = DeviceId,
                rotieren = false,
                grund = "In der App abgemeldet",
            };
            try
            {
                // A failed revoke is only logged; the local sign-out continues regardless.
                await CallFunctionAsync<SoftphoneProvisioning.Widerruf>("softphone-device-revoke", body, session, CancellationToken.None)
                    .ConfigureAwait(true);
            }
            catch (TelefonKiException ex)
            {
                Log("telefon.ki: Geraet konnte nicht abgemeldet werden (" + Describe(ex) + ")");
            }
            // Prefers Session because CallFunctionAsync may have replaced it by renewal. Falls
            // back to the captured session if HandleFailure has cleared it.
            await _client.SignOutAsync(Session ?? session).ConfigureAwait(true);
        }
        // Runs even when no session existed, so every sign-out raises SipRevoked.
        Detach(revokeSip: true);
        Log("telefon.ki: abgemeldet");
    }

    /// <summary>Benutzerkopplung trennen; mit <paramref name="revokeSip"/> wird zusaetzlich <see cref="SipRevoked"/> gemeldet.</summary>
    public void Detach(bool revokeSip)
    {
        // Cancels both background provisioning and any pairing poll before state is cleared.
        _provisionCts?.Cancel();
        _kopplungCts?.Cancel();
        Session = null;
        Status = null;
        LastProvisionedAt = null;
        SetPhase(AccountPhase.SignedOutPhase);
        // Only the session entry is deleted; the device id stays, so the same device is registered
        // on the next sign-in.
        _secure.Delete(SessionItem);
        // Events fire in this order: Changed from SetPhase, then SessionChanged(null), then
        // SipRevoked if requested.
        SessionChanged?.Invoke(null);
        if (revokeSip) SipRevoked?.Invoke();
    }

    /// <summary>
    /// Dieses Geraet registrieren und die SIP-Zugangsdaten holen. Laeuft bereits eine
    /// Provisionierung oder ist niemand angemeldet, passiert nichts.
    /// </summary>
    public async Task ProvisionAsync(string reason, CancellationToken ct)
    {
        var session = Session;
        // Returns without queueing when signed out or already provisioning; ScheduleProvision
        // handles ordering.
        if (session is null || Phase is AccountPhase.Provisioning) return;
        SetPhase(AccountPhase.ProvisioningPhase);
        var body = new
        {
            aktion = "geraet_registrieren",
            geraete_id = DeviceId,
            plattform = _device.Platform,
            geraete_name = _device.DeviceName,
            app_version = _device.AppVersion,
        };
        try
        {
            var registrierung = await CallFunctionAsync<SoftphoneProvisioning.Registrierung>("softphone-provision", body, session, ct)
                .ConfigureAwait(true);
            // If cancellation arrives after the call returns, the result is discarded and no
            // settings are emitted.
            if (ct.IsCancellationRequested)
            {
                if (Phase is AccountPhase.Provisioning) SetPhase(AccountPhase.ReadyPhase);
                return;
            }
            var settings = registrierung.Sip.Settings();
            // Set only on success; Resume and SipRegistrationRejected measure the cooldown from
            // it.
            LastProvisionedAt = _time.GetUtcNow();
            SetPhase(AccountPhase.ReadyPhase);
            Log($"telefon.ki: Nebenstelle {registrierung.Nebenstelle.Nummer} provisioniert ({reason})");
            // Settings are reported before the status refresh, which may then switch the phase to
            // Blocked.
            SipSettingsReceived?.Invoke(settings);
            await RefreshStatusAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as a failure: nothing is logged and the phase returns to
            // Ready.
            if (Phase is AccountPhase.Provisioning) SetPhase(AccountPhase.ReadyPhase);
        }
        catch (TelefonKiException ex)
        {
            // An expired session is dropped; any other failure blocks the account and may revoke
            // SIP.
            HandleFailure(ex, "Provisionierung (" + reason + ")");
        }
    }

    /// <summary>
    /// Den Kontostatus (Nebenstelle, ausgehende Rufnummern, Freischaltung) neu abfragen.
    /// Nur eine abgelaufene Sitzung wird als Fehler behandelt.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        var session = Session;
        if (session is null) return;
        try
        {
            // Same function as provisioning but with the status action, and without cancellation.
            var status = await CallFunctionAsync<SoftphoneProvisioning.Status>("softphone-provision", new { aktion = "status" }, session, CancellationToken.None)
                .ConfigureAwait(true);
            Status = status;
            // Only a Ready account is switched to Blocked; other phases are kept.
            if (!status.ModulAktiv && Phase is AccountPhase.Ready)
            {
                SetPhase(new AccountPhase.Blocked("Softphone ist fuer dieses Konto nicht freigeschaltet."));
            }
            Changed?.Invoke();
        }
        catch (TelefonKiException ex)
        {
            // Network and server errors are ignored, so the previous Status and phase stay as they
            // were.
            if (ex.Kind == TelefonKiErrorKind.SessionExpired)
            {
                HandleFailure(ex, "Status");
            }
        }
    }

    /// <summary>
    /// Die SIP-Registrierung wurde abgewiesen. Bei 401/403 werden die Zugangsdaten neu
    /// geholt, sofern die letzte Provisionierung laenger als <see cref="ReprovisionCooldown"/> her ist.
    /// </summary>
    public void SipRegistrationRejected(int code)
    {
        // Ignores other codes, a signed-out account, and rejections that arrive while provisioning
        // is already running.
        if (!IsSignedIn || code is not (401 or 403) || Phase is AccountPhase.Provisioning) return;
        // A null LastProvisionedAt, meaning never provisioned in this process, always passes the
        // cooldown.
        if (LastProvisionedAt is { } last && _time.GetUtcNow() - last < ReprovisionCooldown) return;
        ScheduleProvision($"SIP {code}");
    }

    /// <summary>Die aktuelle Sitzung, bei Bedarf vorher erneuert.</summary>
    public async Task<TelefonKiSession> CurrentSessionAsync()
    {
        // Without a session, callers receive a SessionExpired error.
        var session = Session ?? throw TelefonKiException.SessionExpired();
        if (!session.IsExpired(_time)) return session;
        return await RenewAsync(session).ConfigureAwait(true);
    }

    /// <summary>
    /// Die Sitzung erneuern. Gleichzeitige Aufrufe teilen sich eine Erneuerung; wurde die
    /// Sitzung inzwischen schon ersetzt, wird die neue zurueckgegeben.
    /// </summary>
    private async Task<TelefonKiSession> RenewAsync(TelefonKiSession old)
    {
        var current = Session;
        // Another caller may already have renewed. Example: two requests hold token A; the first
        // renews to B; the second sees B differs from A and is unexpired, and returns B without
        // refreshing again.
        if (current is not null && current.AccessToken != old.AccessToken && !current.IsExpired(_time))
        {
            return current;
        }
        var pending = _refreshTask;
        if (pending is not null)
        {
            // Joins the refresh already in flight; its result or failure reaches every waiting
            // caller.
            return await pending.ConfigureAwait(true);
        }
        // Refreshes from the latest Session if one exists, otherwise from the caller's session.
        var refresh = _client.RefreshAsync(Session ?? old);
        _refreshTask = refresh;
        try
        {
            var renewed = await refresh.ConfigureAwait(true);
            Store(renewed);
            return renewed;
        }
        catch (TelefonKiException ex) when (ex.Kind == TelefonKiErrorKind.SessionExpired)
        {
            // An expired refresh token drops the session through HandleFailure and is rethrown.
            // Other errors propagate without changing state.
            HandleFailure(ex, "Sitzung");
            throw;
        }
        finally
        {
            // Cleared in every case, so a failed refresh never blocks later attempts.
            _refreshTask = null;
        }
    }

    public async Task<T> RpcAsync<T>(string name, object parameters, CancellationToken ct = default)
    {
        // Renews ahead of time if the session is near expiry, then retries once if the server
        // still reports it expired; a second expiry propagates.
        var session = await CurrentSessionAsync().ConfigureAwait(true);
        try
        {
            return await _client.RpcAsync<T>(name, parameters, session, ct).ConfigureAwait(true);
        }
        catch (TelefonKiException ex) when (ex.Kind == TelefonKiErrorKind.SessionExpired)
        {
            var renewed = await RenewAsync(session).ConfigureAwait(true);
            return await _client.RpcAsync<T>(name, parameters, renewed, ct).ConfigureAwait(true);
        }
    }

    public async Task<T> SelectAsync<T>(string table, Dictionary<string, string?> query, CancellationToken ct = default)
    {
        // Same renew-and-retry-once pattern as RpcAsync, applied to table queries.
        var session = await CurrentSessionAsync().ConfigureAwait(true);
        try
        {
            return await _client.SelectAsync<T>(table, query, session, ct).ConfigureAwait(true);
        }
        catch (TelefonKiException ex) when (ex.Kind == TelefonKiErrorKind.SessionExpired)
        {
            var renewed = await RenewAsync(session).ConfigureAwait(true);
            return await _client.SelectAsync<T>(table, query, renewed, ct).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Beim App-Start: lief die Provisionierung gerade erst, nur den Status abfragen,
    /// sonst neu provisionieren.
    /// </summary>
    public void Resume()
    {
        if (!IsSignedIn) return;
        // LastProvisionedAt is kept only in memory, so in a fresh process it is null and
        // provisioning is scheduled. Example: on a later call, provisioned 60 seconds ago gives a
        // status query only, while 200 seconds ago gives full provisioning.
        if (LastProvisionedAt is { } last && _time.GetUtcNow() - last < ReprovisionCooldown)
        {
            // Not awaited; RefreshStatusAsync catches its own TelefonKiException.
            _ = RefreshStatusAsync();
            return;
        }
        ScheduleProvision("App-Start");
    }

    private void ScheduleProvision(string reason)
    {
        // The previous tail is captured before it is replaced, so the new run starts only after
        // every earlier run has finished.
        var previous = _provisionTask;
        // Cancelling the previous token stops that run if it is in progress, or makes it skip if
        // it is still queued. Example: A runs, B is queued, then C cancels B; B skips, and C runs
        // after A.
        _provisionCts?.Cancel();
        var cts = new CancellationTokenSource();
        _provisionCts = cts;
        _provisionTask = Chain();
        async Task Chain()
        {
            if (previous is not null) await previous.ConfigureAwait(true);
            // Checked after waiting, because a newer schedule may have cancelled this run
            // meanwhile.
            if (!cts.IsCancellationRequested)
            {
                await ProvisionAsync(reason, cts.Token).ConfigureAwait(true);
            }
        }
    }
    /// <summary>
    /// Eine Edge-Function mit frischer Sitzung aufrufen. Das Ablaufdatum wird **vor** dem
    /// Aufruf geprueft; meldet der Server die Sitzung trotzdem als abgelaufen, wird einmal
    /// erneuert und wiederholt.
    /// </summary>
    private async Task<T> CallFunctionAsync<T>(string name, object body, TelefonKiSession s, CancellationToken ct)
    {
        var current = s;
        // Proactive renewal uses the 60-second margin of IsExpired.
        if (current.IsExpired(_time))
        {
            current = await RenewAsync(current).ConfigureAwait(true);
        }
        try
        {
            return await _client.InvokeAsync<T>(name, body, current, ct).ConfigureAwait(true);
        }
        catch (TelefonKiException ex) when (ex.Kind == TelefonKiErrorKind.SessionExpired)
        {
            // Token wurde unterwegs ungueltig - ein Mal erneuern und wiederholen.
            current = await RenewAsync(current).ConfigureAwait(true);
            // A second expiry, or a failed renewal, propagates to the caller.
            return await _client.InvokeAsync<T>(name, body, current, ct).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Used after sign-in, pairing and renewal. The session is persisted before SessionChanged and
    /// then Changed fire, so handlers see stored state.
    /// </summary>
    private void Store(TelefonKiSession s)
    {
        Session = s;
        LastEmail = s.Email;
        _secure.Write(SessionItem, JsonSerializer.Serialize(s));
        SessionChanged?.Invoke(s);
        Changed?.Invoke();
    }

    /// <summary>
    /// Every phase change raises Changed.
    /// </summary>
    private void SetPhase(AccountPhase p)
    {
        Phase = p;
        Changed?.Invoke();
    }

    private void HandleFailure(TelefonKiException e, string context)
    {
        if (e.Kind == TelefonKiErrorKind.SessionExpired)
        {
            // Clears the session in memory and in storage, but keeps LastEmail so Email still
            // shows the address. SIP is not revoked on this path.
            Session = null;
            _secure.Delete(SessionItem);
            SetPhase(AccountPhase.SessionExpiredPhase);
            Log("telefon.ki: Sitzung abgelaufen (" + context + ")");
            SessionChanged?.Invoke(null);
            return;
        }
        var reason = Describe(e);
        // Every other kind blocks the account with the described reason.
        SetPhase(new AccountPhase.Blocked(reason));
        Log("telefon.ki: " + context + " fehlgeschlagen: " + reason);
        // 403/404/410/423: der Server verweigert den Zugang dauerhaft - die bisherigen
        // SIP-Zugangsdaten gelten nicht mehr.
        if (e.Kind == TelefonKiErrorKind.Server && e.Status is 403 or 404 or 410 or 423)
        {
            SipRevoked?.Invoke();
        }
    }

    /// <summary>
    /// Nutzungsnahe Meldung statt rohem Fehlertext fuer Server-Ablehnungen
    /// (404/409/423); alle anderen Fehler behalten ihre Meldung.
    /// </summary>
    public static string Describe(TelefonKiException e)
    {
        // Network messages already carry their prefix from the factory method.
        if (e.Kind != TelefonKiErrorKind.Server)
        {
            return e.Message;
        }
        // Example: a 409 whose message contains the limit word in either spelling gets the limit
        // text. A 409 with an empty message gets the conflict text, and any other 409 keeps its
        // own message.
        return e.Status switch
        {
            404 => "Fuer deinen Benutzer ist keine Nebenstelle eingerichtet - bitte im telefon.ki-Dashboard anlegen lassen.",
            409 when (e.Message.Contains("Gerätelimit", StringComparison.OrdinalIgnoreCase)
                      || e.Message.Contains("Geraetelimit", StringComparison.OrdinalIgnoreCase))
                => "Geraetelimit erreicht - bitte im Dashboard ein altes Geraet abmelden.",
            // Konflikt ohne Grundtext: neutraler Platzhalter.
            409 when e.Message.Length == 0
                => "Provisionierung abgelehnt (Konflikt) - bitte im telefon.ki-Dashboard pruefen.",
            423 => "Deine Nebenstelle ist gesperrt - bitte im telefon.ki-Dashboard entsperren lassen.",
            _ => e.Message,
        };
    }
}
