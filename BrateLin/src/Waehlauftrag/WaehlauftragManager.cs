/*
 * Watches realtime changes on the dial-job table and claims open jobs for this device through an
 * RPC. When the app is not active, it instead reads the job and raises a notification that waits
 * for a tap. A won claim raises OnStart and arms a 30-second timer. The host then reports
 * Gestartet, Fehlgeschlagen or Abgebrochen, and only the first report per job reaches the server.
 * Separate dictionaries hold processed, in-flight, deferred, notified and awaiting-start jobs.
 * Open jobs are reloaded after every subscription and on wake-up.
 */
using System.Text.Json.Nodes;
using BrateLin.TelefonKi;

namespace BrateLin.Waehlauftrag;

public sealed class WaehlauftragManager
{
    public const string Tabelle = "telefonie_waehlauftraege";

    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Processed IDs are remembered this long so that repeated realtime events or reloads of the
    /// same job are ignored; Aufraeumen drops older entries.
    /// </summary>
    private static readonly TimeSpan Merkdauer = TimeSpan.FromSeconds(600);

    private readonly TelefonKiAccount _account;
    private readonly TelefonKiRealtime _realtime;
    private readonly TimeProvider _time;

    /// <summary>
    /// Jobs already claimed, rejected or notified, with the time; BeanspruchenAsync skips them
    /// unless they are waiting for a tap.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _verarbeitet = new();
    /// <summary>
    /// IDs with a claim or read request in flight, so a second event for the same job during the
    /// await does nothing.
    /// </summary>
    private readonly HashSet<Guid> _laufendeClaims = new();
    /// <summary>
    /// Claimed jobs whose outcome has not been reported yet; the token source cancels the start
    /// timeout.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _wartenAufStart = new();
    /// <summary>
    /// Jobs seen while the device could not dial, keyed to their first deferral time; Gelegenheit
    /// retries those under 30 s old and Aufraeumen drops them after 60 s.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _zurueckgestellt = new();
    /// <summary>
    /// Jobs shown as a notification; the token source cancels their expiry timer.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _wartenAufTipp = new();

    /// <summary>
    /// With the default of false, every job is deferred until the host supplies a real check.
    /// </summary>
    public Func<bool> KannWaehlen { get; set; } = () => false;
    public Func<bool> IstAktiv { get; set; } = () => true;
    public Action<string> Log { get; set; } = _ => { };

    public WaehlauftragManager(TelefonKiAccount account, TelefonKiRealtime realtime, TimeProvider? time = null)
    {
        _account = account;
        _realtime = realtime;
        _time = time ?? TimeProvider.System;

        // Yields null instead of throwing when no session can be obtained.
        _realtime.AccessTokenProvider = async () =>
        {
            try
            {
                return (await _account.CurrentSessionAsync()).AccessToken;
            }
            catch (TelefonKiException)
            {
                return null;
            }
        };
        _realtime.Log = line => Log(line);
        _realtime.OnChange += Handle;
        // Each completed subscription reloads open jobs, catching ones created while disconnected.
        _realtime.OnSubscribed += () => _ = OffeneNachladenAsync();

        // A new session resubscribes with its own user filter and token, and signing out
        // disconnects.
        _account.SessionChanged += session =>
        {
            if (session is not null)
                Verbinden(session);
            else
                _realtime.Disconnect();
        };
    }

    public TelefonKiRealtime.State RealtimeState => _realtime.Current;

    public void Verbinden()
    {
        if (!_account.IsSignedIn)
            return;
        _ = VerbindenAsync();
    }

    private async Task VerbindenAsync()
    {
        TelefonKiSession session;
        try
        {
            session = await _account.CurrentSessionAsync();
        }
        catch (TelefonKiException)
        {
            return;
        }
        Verbinden(session);
    }

    /// <summary>
    /// Filters the channel to rows of the session's user.
    /// </summary>
    private void Verbinden(TelefonKiSession s) =>
        _realtime.Subscribe(Tabelle, "user_id=eq." + s.UserId, s.AccessToken, "public");

    public void Trennen() => _realtime.Disconnect();

    public void Aufwachen()
    {
        if (!_account.IsSignedIn)
            return;
        _ = AufwachenAsync();
    }

    /// <summary>
    /// Retries tapped-but-waiting jobs first, then reconnects; the reload runs here only if already
    /// subscribed, otherwise OnSubscribed triggers it once the subscription completes.
    /// </summary>
    private async Task AufwachenAsync()
    {
        await WartendeUebernehmenAsync();

        TelefonKiSession session;
        try
        {
            session = await _account.CurrentSessionAsync();
        }
        catch (TelefonKiException)
        {
            return;
        }
        Verbinden(session);

        if (_realtime.Current == TelefonKiRealtime.State.Subscribed)
            await OffeneNachladenAsync();
    }

    public void AktivGeworden()
    {
        if (_wartenAufTipp.Count == 0)
            return;
        _ = WartendeUebernehmenAsync();
    }

    private async Task WartendeUebernehmenAsync()
    {
        // Keys are copied because a successful attempt removes its entry through
        // MitteilungEntfernen; with sofort false, each proceeds only if IstAktiv now returns true.
        foreach (var id in _wartenAufTipp.Keys.ToArray())
            await BeanspruchenAsync(id, "Vordergrund", sofort: false);
    }

    public void Gelegenheit()
    {
        if (_zurueckgestellt.Count == 0 || !KannWaehlen())
            return;
        var jetzt = _time.GetUtcNow();
        // Only deferrals younger than 30 s are retried and the rest are discarded by the Clear;
        // e.g. one deferred 20 s ago is claimed again, one deferred 45 s ago is dropped.
        var zurueck = _zurueckgestellt
            .Where(kv => jetzt - kv.Value < TimeSpan.FromSeconds(30))
            .Select(kv => kv.Key)
            .ToArray();
        _zurueckgestellt.Clear();
        foreach (var id in zurueck)
            _ = BeanspruchenAsync(id, "zurueckgestellt");
    }

    private void Handle(RealtimeChange change)
    {
        if (change.Table != Tabelle)
            return;
        if (change.Kind == RealtimeChangeKind.Delete)
            return;
        // Rows without a parseable id are ignored.
        if (change.Record["id"] is not JsonValue idJson ||
            !Guid.TryParse(idJson.ToString(), out var id))
            return;

        var status = change.Record["status"]?.ToString() ?? "";
        if (status != "offen")
        {
            _zurueckgestellt.Remove(id);
            MitteilungEntfernen(id);
            if (status is not ("beansprucht" or "gestartet")
                && Abschliessen(id))
                Log($"Waehlauftrag serverseitig beendet ({status})");
            return;
        }

        // An open job already past its expiry is skipped; a missing or unparseable expiry still
        // leads to a claim.
        if (change.Record["laeuft_ab_am"] is JsonValue ablaufJson &&
            PostgresDateTimeConverter.Parse(ablaufJson.ToString()) is { } ablauf &&
            ablauf < _time.GetUtcNow())
            return;

        _ = BeanspruchenAsync(id, "Realtime");
    }

    /// <summary>
    /// A tap claims immediately, bypassing the IstAktiv check.
    /// </summary>
    public void Angetippt(Guid id) => _ = BeanspruchenAsync(id, "Mitteilung", sofort: true);

    private async Task OffeneNachladenAsync()
    {
        try
        {
            // Fetches the ids of at most five open, unexpired jobs, oldest first, comparing
            // against the current UTC time formatted with the invariant culture.
            var zeilen = await _account.SelectAsync<List<Zeile>>(Tabelle, new Dictionary<string, string?>
            {
                ["select"] = "id",
                ["status"] = "eq.offen",
                ["laeuft_ab_am"] = "gt." + _time.GetUtcNow().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                ["order"] = "created_at.asc",
                ["limit"] = "5",
            });
            foreach (var z in zeilen)
                if (Guid.TryParse(z.Id, out var gefunden))
                    await BeanspruchenAsync(gefunden, "Nachladen");
        }
        catch (TelefonKiException e)
        {
            Log("Waehlauftraege: Nachladen fehlgeschlagen (" + Kurz(e) + ")");
        }
    }

    private async Task BeanspruchenAsync(Guid id, string quelle, bool sofort = false)
    {
        // Pruning first keeps expired entries from blocking a job.
        Aufraeumen();
        if (_laufendeClaims.Contains(id))
            return;
        // A notified job skips the processed check, since MitteilenAsync marked it processed;
        // without a tap it proceeds only when the app is active, and then its notification is
        // withdrawn.
        if (_wartenAufTipp.ContainsKey(id))
        {
            if (!sofort && !IstAktiv())
                return;
            MitteilungEntfernen(id);
        }
        else if (_verarbeitet.ContainsKey(id))
            return;
        if (!KannWaehlen())
        {
            // Only the first deferral time is kept, so the 30-second retry window counts from the
            // first sighting.
            if (!_zurueckgestellt.ContainsKey(id))
            {
                _zurueckgestellt[id] = _time.GetUtcNow();
                Log("Waehlauftrag (" + quelle + ") zurueckgestellt: Geraet ist belegt");
            }
            return;
        }

        // When not triggered by a tap and the app is inactive, the job is announced rather than
        // claimed.
        if (!sofort && !IstAktiv())
        {
            await MitteilenAsync(id, quelle);
            return;
        }

        _laufendeClaims.Add(id);
        WaehlauftragClaimAntwort antwort;
        try
        {
            antwort = await _account.RpcAsync<WaehlauftragClaimAntwort>("telefonie_waehlauftrag_beanspruchen",
                new { p_auftrag_id = Waehlauftrag.IdText(id), p_geraete_id = _account.DeviceId });
        }
        catch (TelefonKiException e) when (e.Kind == TelefonKiErrorKind.Server && e.Status < 500)
        {
            _laufendeClaims.Remove(id);
            _verarbeitet[id] = _time.GetUtcNow();
            Log($"Waehlauftrag abgelehnt ({e.Status}): {e.Message}");
            return;
        }
        catch (TelefonKiException e)
        {
            _laufendeClaims.Remove(id);
            Log($"Waehlauftrag ({quelle}): Server nicht erreichbar ({Kurz(e)})");
            return;
        }
        _laufendeClaims.Remove(id);
        _verarbeitet[id] = _time.GetUtcNow();

        if (!antwort.Gewonnen)
        {
            Log("Waehlauftrag (" + quelle + "): anderes Geraet bzw. " + antwort.Status);
            return;
        }
        var daten = antwort.Auftrag;
        // A won job without data, or with data From cannot turn into a job, is reported failed.
        if ((daten is not null ? Waehlauftrag.From(daten) : null) is not { } auftrag)
        {
            await MeldenAsync(id, WaehlauftragStatus.Fehlgeschlagen, "Zielnummer nicht waehlbar");
            return;
        }
        // A won claim already marked started gets neither OnStart nor a timer.
        if (antwort.Status == "gestartet")
            return;
        // The device may have become busy during the RPC, so the won job is reported aborted.
        if (!KannWaehlen())
        {
            await MeldenAsync(id, WaehlauftragStatus.Abgebrochen, "Geraet belegt");
            return;
        }

        Log("Waehlauftrag (" + quelle + ") uebernommen: " + auftrag.DisplayName);
        // The entry and timer exist before OnStart, so a handler that reports synchronously finds
        // the job still pending.
        var cts = new CancellationTokenSource();
        _wartenAufStart[id] = cts;
        _ = StartTimeoutAsync(id, cts.Token);
        OnStart?.Invoke(auftrag);
    }

    public event Action<Waehlauftrag>? OnStart;

    /// <summary>
    /// If no report arrives within StartTimeout, Abschliessen succeeds here and the job is reported
    /// aborted; an earlier report cancels the delay instead.
    /// </summary>
    private async Task StartTimeoutAsync(Guid id, CancellationToken ct)
    {
        try
        {
            await Task.Delay(StartTimeout, _time, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (Abschliessen(id))
            await MeldenAsync(id, WaehlauftragStatus.Abgebrochen, "Anruf wurde nicht gestartet");
    }

    public event Action<Waehlauftrag>? OnMitteilung;

    public event Action<Guid>? OnMitteilungEntfernen;

    private async Task MitteilenAsync(Guid id, string quelle)
    {
        // Reads the job only while it is still open; the in-flight mark blocks parallel claims
        // during the query.
        if (_wartenAufTipp.ContainsKey(id))
            return;
        _laufendeClaims.Add(id);
        IReadOnlyList<WaehlauftragClaimAntwort.AuftragDaten> zeilen;
        try
        {
            zeilen = await _account.SelectAsync<List<WaehlauftragClaimAntwort.AuftragDaten>>(Tabelle,
                new Dictionary<string, string?>
                {
                    ["select"] = "id,ziel_nummer,ziel_nummer_kanonisch,anzeigename,laeuft_ab_am,kontext",
                    ["id"] = "eq." + Waehlauftrag.IdText(id),
                    ["status"] = "eq.offen",
                    ["limit"] = "1",
                });
        }
        catch (TelefonKiException e)
        {
            _laufendeClaims.Remove(id);
            Log($"Waehlauftrag ({quelle}): Lesen fehlgeschlagen ({Kurz(e)})");
            return;
        }
        _laufendeClaims.Remove(id);
        var auftrag = zeilen.Count > 0 ? Waehlauftrag.From(zeilen[0]) : null;
        if (auftrag is null)
        {
            // A job no longer open, or not dialable, is still marked processed, so further events
            // for it are ignored for Merkdauer.
            _verarbeitet[id] = _time.GetUtcNow();
            Log("Waehlauftrag (" + quelle + "): nicht mehr offen oder Nummer nicht waehlbar");
            return;
        }
        _verarbeitet[id] = _time.GetUtcNow();

        // The notification lasts until expiry plus 5 s, or 35 s without an expiry; e.g. expiry 20
        // s away gives 25 s, and at most 1 s left shows nothing.
        var rest = (auftrag.LaeuftAbAm ?? _time.GetUtcNow().AddSeconds(30))
                   - _time.GetUtcNow() + TimeSpan.FromSeconds(5);
        if (rest <= TimeSpan.FromSeconds(1))
            return;
        var cts = new CancellationTokenSource();
        _wartenAufTipp[id] = cts;
        _ = MitteilungAblaufAsync(id, rest, cts.Token);
        Log("Waehlauftrag (" + quelle + ") wartet auf Bestaetigung: Mitteilung fuer " + auftrag.DisplayName);
        OnMitteilung?.Invoke(auftrag);
    }

    private async Task MitteilungAblaufAsync(Guid id, TimeSpan rest, CancellationToken ct)
    {
        try
        {
            await Task.Delay(rest, _time, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Expiry only withdraws a notification that is still waiting.
        if (_wartenAufTipp.ContainsKey(id))
        {
            MitteilungEntfernen(id);
            Log("Waehlauftrag: Mitteilung abgelaufen");
        }
    }

    /// <summary>
    /// Cancels the expiry timer and tells the UI to remove the notification.
    /// </summary>
    private void MitteilungEntfernen(Guid id)
    {
        if (!_wartenAufTipp.Remove(id, out var cts))
            return;
        cts.Cancel();
        OnMitteilungEntfernen?.Invoke(id);
    }

    /// <summary>
    /// Reports reach the server only for jobs still awaiting start; duplicates and unknown IDs are
    /// ignored.
    /// </summary>
    public void Gestartet(Guid id)
    {
        if (Abschliessen(id))
            _ = MeldenAsync(id, WaehlauftragStatus.Gestartet, null);
    }

    public void Fehlgeschlagen(Guid id, string grund)
    {
        if (Abschliessen(id))
            _ = MeldenAsync(id, WaehlauftragStatus.Fehlgeschlagen, grund);
    }

    public void Abgebrochen(Guid id, string grund)
    {
        if (Abschliessen(id))
            _ = MeldenAsync(id, WaehlauftragStatus.Abgebrochen, grund);
    }

    /// <summary>
    /// Returns true exactly once per claimed job and stops its start timeout.
    /// </summary>
    private bool Abschliessen(Guid id)
    {
        if (!_wartenAufStart.Remove(id, out var cts))
            return false;
        cts.Cancel();
        return true;
    }

    public bool IstOffen(Guid id) => _wartenAufStart.ContainsKey(id);

    public void AlleAbbrechen(string grund)
    {
        // Keys are copied because Abgebrochen removes entries while iterating.
        foreach (var id in _wartenAufStart.Keys.ToArray())
            Abgebrochen(id, grund);
    }

    private async Task MeldenAsync(Guid id, WaehlauftragStatus status, string? fehler)
    {
        var body = new JsonObject
        {
            ["p_auftrag_id"] = Waehlauftrag.IdText(id),
            ["p_status"] = status.Key(),
        };
        if (fehler is not null)
            body["p_fehler"] = fehler.Length <= 200 ? fehler : fehler[..200];
        try
        {
            await _account.RpcAsync<WaehlauftragStatusAntwort>("telefonie_waehlauftrag_status", body);
            Log("Waehlauftrag: " + status.Key() + " gemeldet");
        }
        catch (TelefonKiException e) when (e.Kind == TelefonKiErrorKind.Server && e.Status == 409)
        {
            Log("Waehlauftrag: " + status.Key() + " nicht mehr moeglich");
        }
        catch (TelefonKiException e)
        {
            Log($"Waehlauftrag: Status {status.Key()} konnte nicht gemeldet werden ({Kurz(e)})");
        }
    }

    private void Aufraeumen()
    {
        var jetzt = _time.GetUtcNow();
        foreach (var (id, zeit) in _verarbeitet.Where(kv => jetzt - kv.Value >= Merkdauer).ToArray())
            _verarbeitet.Remove(id);
        foreach (var (id, zeit) in _zurueckgestellt.Where(kv => jetzt - kv.Value >= TimeSpan.FromSeconds(60)).ToArray())
            _zurueckgestellt.Remove(id);
    }

    /// <summary>
    /// Cuts exception messages to 80 characters for log lines.
    /// </summary>
    private static string Kurz(Exception e) => e.Message.Length > 80 ? e.Message[..80] : e.Message;

    private sealed record Zeile(string Id);
}
