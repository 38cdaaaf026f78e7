/*
 * Keeps one Phoenix channel subscription to Postgres changes alive over a replaceable socket.
 * Subscribe and UpdateAccessToken store the wanted table and token, and Open tears down any old
 * connection and starts RunAsync. RunAsync connects, can fetch a fresh token, sends phx_join and
 * starts the join timeout, heartbeat and receive loops, all tied to one CancellationTokenSource.
 * Handle turns the join reply into the Subscribed state and postgres_changes frames into OnChange
 * events. Every failure goes through Close(reconnect: true), which schedules Open after a growing
 * delay, and background tasks stop once their socket is no longer _socket.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrateLin.TelefonKi;

/// Eine Änderung in einer abonnierten Tabelle.
public sealed record RealtimeChange(RealtimeChangeKind Kind, string Table, JsonObject Record);

/// Eine Phoenix-Verbindung (Art der Supabase-Realtime-Schnittstelle). Der Socket
/// wird über eine Fabrik erzeugt und ist austauschbar.
public sealed class TelefonKiRealtime
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Topic of the single channel; it is used for the join and token frames, and Handle uses it to
    /// filter replies, errors and closes.
    /// </summary>
    private const string Topic = "realtime:softphone-waehlauftraege";

    private readonly Func<Uri> _url;
    private readonly Func<IRealtimeSocket> _socketFactory;
    private readonly TimeProvider _time;

    /// <summary>
    /// The subscription that is restored after every reconnect; null means nothing is wanted, so
    /// Close schedules no reconnect and Open does nothing.
    /// </summary>
    private Subscription? _subscription;
    private string? _accessToken;
    private IRealtimeSocket? _socket;
    private CancellationTokenSource? _connectionCts;
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Delay before the next reconnect; Close doubles it after using it, and an ok join reply
    /// resets it to 1 s.
    /// </summary>
    private TimeSpan _reconnectDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Ref counter incremented per frame by NextRef and never reset, so refs stay unique across
    /// reconnects.
    /// </summary>
    private int _ref;
    /// <summary>
    /// Ref of the current join; only a phx_reply with this ref changes state, and Close clears it
    /// so a late reply from an old connection is ignored.
    /// </summary>
    private string? _joinRef;

    public event Action<RealtimeChange>? OnChange;
    public event Action? OnSubscribed;

    public State Current { get; private set; } = State.Disconnected;

    public Action<string> Log { get; set; } = _ => { };

    /// Liefert nach jedem Verbindungsaufbau ein frisches Token; liefert er
    /// <c>null</c>, folgt ein neuer Versuch. Ohne Lieferanten gilt das zuletzt
    /// übergebene Token.
    public Func<Task<string?>>? AccessTokenProvider { get; set; }

    public TelefonKiRealtime(
        Uri url,
        Func<IRealtimeSocket>? socketFactory = null,
        TimeProvider? time = null)
        : this(() => url, socketFactory, time)
    {
    }

    /// Die Adresse der Gegenstelle wird bei jedem Verbindungsaufbau neu ermittelt.
    public TelefonKiRealtime(
        Func<Uri> url,
        Func<IRealtimeSocket>? socketFactory = null,
        TimeProvider? time = null)
    {
        _url = url;
        _socketFactory = socketFactory ?? (() => new ClientWebSocketRealtimeSocket());
        _time = time ?? TimeProvider.System;
    }

    /// Merkt das Abonnement und verbindet, sofern noch nicht verbunden.
    public void Subscribe(string table, string? filter, string accessToken, string schema = "public")
    {
        var wanted = new Subscription(schema, table, filter);
        // Only table and filter count as a change; a different schema alone is stored but does not
        // force a reconnect.
        var changed = _subscription is null || _subscription.Table != wanted.Table
            || _subscription.Filter != wanted.Filter;
        _subscription = wanted;

        // A new token is pushed in place on a subscribed channel, while a connecting attempt is
        // restarted so that the join carries the new token; when Disconnected, the method falls
        // through to Open below.
        if (accessToken != _accessToken)
        {
            _accessToken = accessToken;
            switch (Current)
            {
                case State.Subscribed:
                    SendAccessToken();
                    break;

                case State.Connecting:
                    Open();
                    return;
            }
        }

        // If the subscription is unchanged and a connection is already being built or is
        // subscribed, nothing is done.
        if (!changed && Current != State.Disconnected)
        {
            return;
        }

        Open();
    }

    /// Ein neues Token für das laufende Abonnement; Erneuerung der
    /// laufenden Verbindung.
    public void UpdateAccessToken(string token)
    {
        if (token == _accessToken)
        {
            return;
        }

        // Unlike in Subscribe, a new token while Disconnected is only stored and is used by the
        // next Open, such as a scheduled reconnect.
        _accessToken = token;
        switch (Current)
        {
            case State.Subscribed:
                SendAccessToken();
                break;

            case State.Connecting:
                Open();
                break;
        }
    }

    public void Disconnect()
    {
        // The subscription is cleared before Close, so Close schedules nothing; cancelling
        // _reconnectCts stops a pending ReconnectAfterAsync.
        _subscription = null;
        _reconnectCts?.Cancel();
        _reconnectCts = null;
        Close(reconnect: false);
    }

    // --- Verbindung ---

    private void Open()
    {
        // Open is always a full restart: any pending reconnect is cancelled and the current socket
        // is closed without scheduling another attempt.
        _reconnectCts?.Cancel();
        _reconnectCts = null;
        Close(reconnect: false);

        if (_subscription is null || _accessToken is null)
        {
            return;
        }

        Current = State.Connecting;
        var socket = _socketFactory();
        var connectionCts = new CancellationTokenSource();
        _socket = socket;
        _connectionCts = connectionCts;
        // RunAsync is started without being awaited; connection failures inside it end in
        // Close(reconnect: true).
        _ = RunAsync(socket, connectionCts.Token);
    }

    private async Task RunAsync(IRealtimeSocket socket, CancellationToken ct)
    {
        try
        {
            // _url is evaluated on every attempt, so a changed address takes effect on the next
            // reconnect.
            await socket.ConnectAsync(_url(), ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or InvalidOperationException or OperationCanceledException)
        {
            // Only the current, uncancelled attempt may trigger a reconnect; failures of a socket
            // that has already been replaced are dropped.
            if (!ct.IsCancellationRequested && ReferenceEquals(_socket, socket))
            {
                Close(reconnect: true);
            }
            return;
        }

        if (ct.IsCancellationRequested || !ReferenceEquals(_socket, socket))
        {
            return;
        }

        // The provider's token replaces the stored one before joining; null, or a provider that
        // throws, closes the attempt and retries after the current backoff delay.
        if (AccessTokenProvider is { } provider)
        {
            string? token;
            try
            {
                token = await provider().ConfigureAwait(true);
            }
            catch (Exception)
            {
                token = null;
            }
            if (ct.IsCancellationRequested || !ReferenceEquals(_socket, socket))
            {
                return;
            }
            if (token is null)
            {
                Log("Realtime: kein gueltiges Token, neuer Versuch");
                Close(reconnect: true);
                return;
            }
            _accessToken = token;
        }

        Join();

        // The timeout task closes the attempt if no matching reply arrives within JoinTimeout.
        if (_joinRef is { } joinRef)
        {
            _ = JoinTimeoutAsync(socket, joinRef, ct);
        }

        _ = HeartbeatLoopAsync(socket, ct);
        // Only the receive loop is awaited, so RunAsync ends when this connection ends.
        await ReceiveLoopAsync(socket, ct).ConfigureAwait(true);
    }

    /// Ohne Zeitgrenze hinge ein unbeantworteter Beitritt für immer.
    private async Task JoinTimeoutAsync(IRealtimeSocket socket, string joinRef, CancellationToken ct)
    {
        try
        {
            await Task.Delay(JoinTimeout, _time, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The timeout acts only if the same socket is still waiting for this very join; a reply, a
        // reconnect or a newer join makes it a no-op.
        if (ReferenceEquals(_socket, socket) && Current == State.Connecting && _joinRef == joinRef)
        {
            Log("Realtime: keine Antwort auf Beitritt");
            Close(reconnect: true);
        }
    }

    private async Task HeartbeatLoopAsync(IRealtimeSocket socket, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(HeartbeatInterval, _time, ct).ConfigureAwait(true);
                if (ct.IsCancellationRequested || !ReferenceEquals(_socket, socket))
                {
                    return;
                }
                Send("phoenix", "heartbeat", new JsonObject());
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Close(bool reconnect)
    {
        // Cancelling the connection token stops the heartbeat, join timeout, receive loop and
        // pending sends of this socket.
        _connectionCts?.Cancel();
        _connectionCts = null;

        if (_socket is { } socket)
        {
            // _socket is cleared before the socket is closed, so the loops' ReferenceEquals checks
            // already fail for it.
            _socket = null;
            _ = CloseSocketAsync(socket);
        }

        _joinRef = null;
        // Read before the reset, so a loss is only logged when the state was Connecting or
        // Subscribed.
        var wasConnected = Current != State.Disconnected;
        Current = State.Disconnected;

        if (!reconnect || _subscription is null)
        {
            return;
        }

        if (wasConnected)
        {
            Log($"Realtime: Verbindung verloren, neuer Versuch in {(int)_reconnectDelay.TotalSeconds} s");
        }

        var delay = _reconnectDelay;
        // Math.Min caps the doubling at MaxReconnectDelay, so successive delays run 1, 2, 4, 8,
        // 16, 30, 30 s.
        _reconnectDelay = TimeSpan.FromSeconds(Math.Min(_reconnectDelay.TotalSeconds * 2, MaxReconnectDelay.TotalSeconds));
        var reconnectCts = new CancellationTokenSource();
        _reconnectCts = reconnectCts;
        _ = ReconnectAfterAsync(delay, reconnectCts.Token);
    }

    private static async Task CloseSocketAsync(IRealtimeSocket s)
    {
        try
        {
            await s.CloseAsync().ConfigureAwait(false);
        }
        finally
        {
            // Dispose runs in finally, so the socket is released even when the close handshake
            // throws.
            s.Dispose();
        }
    }

    private async Task ReconnectAfterAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, _time, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Checked again because Open or Disconnect may cancel just as the delay completes.
        if (!ct.IsCancellationRequested)
        {
            Open();
        }
    }

    // --- Phoenix-Protokoll ---

    private void Join()
    {
        if (_subscription is not { } sub || _accessToken is not { } access)
        {
            return;
        }

        var post = new JsonObject
        {
            ["event"] = "*",
            ["schema"] = sub.Schema,
            ["table"] = sub.Table,
        };
        if (sub.Filter is { } filter)
        {
            post["filter"] = filter;
        }

        var payload = new JsonObject
        {
            ["config"] = new JsonObject
            {
                ["broadcast"] = new JsonObject { ["self"] = false },
                ["presence"] = new JsonObject { ["key"] = "" },
                ["postgres_changes"] = new JsonArray(post),
            },
            ["access_token"] = access,
        };

        var join = NextRef();
        // _joinRef is set before Send, so the join frame carries a join_ref equal to its own ref.
        _joinRef = join;
        Send(Topic, "phx_join", payload, reference: join);
    }

    private void SendAccessToken()
    {
        if (_accessToken is not { } access)
        {
            return;
        }
        Send(Topic, "access_token", new JsonObject { ["access_token"] = access });
    }

    private string NextRef()
    {
        _ref += 1;
        return _ref.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Send(string topic, string ev, JsonObject payload, string? reference = null)
    {
        // Frames are dropped when no connection is active, e.g. a token update after Close.
        if (_socket is not { } socket || _connectionCts is not { } connectionCts)
        {
            return;
        }

        var frame = new JsonObject
        {
            ["topic"] = topic,
            ["event"] = ev,
            ["payload"] = payload,
            ["ref"] = reference ?? NextRef(),
        };
        if (_joinRef is not null)
        {
            frame["join_ref"] = _joinRef;
        }

        // The send is not awaited here; a failed send closes and reconnects from SendAsync.
        _ = SendAsync(socket, frame.ToJsonString(), connectionCts.Token);
    }

    private async Task SendAsync(IRealtimeSocket socket, string text, CancellationToken ct)
    {
        try
        {
            await socket.SendAsync(text, ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or InvalidOperationException)
        {
            if (!ct.IsCancellationRequested && ReferenceEquals(_socket, socket))
            {
                Log("Realtime: Senden fehlgeschlagen (" + ex.GetType().Name + ")");
                Close(reconnect: true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReceiveLoopAsync(IRealtimeSocket socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && ReferenceEquals(_socket, socket))
        {
            string? text;
            try
            {
                // Both an exception and a close frame give null, which ends the loop with a
                // reconnect, unless the socket was replaced or cancelled meanwhile.
                text = await socket.ReceiveAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or InvalidOperationException or OperationCanceledException)
            {
                text = null;
            }

            if (ct.IsCancellationRequested || !ReferenceEquals(_socket, socket))
            {
                return;
            }
            if (text is null)
            {
                Close(reconnect: true);
                return;
            }

            Handle(text);
        }
    }

    internal void Handle(string text)
    {
        JsonObject? msg;
        try
        {
            msg = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return;
        }

        // Messages that are not JSON objects or that lack a string event are ignored silently.
        if (msg?["event"] is not JsonValue ev || ev.GetValueKind() != JsonValueKind.String)
        {
            return;
        }
        var name = ev.GetValue<string>();
        // A missing payload becomes an empty object, so the lookups below yield null instead of
        // throwing.
        var payload = msg["payload"] as JsonObject ?? new JsonObject();

        switch (name)
        {
            case "phx_reply":
            {
                if (Str(msg["topic"]) != Topic)
                {
                    return;
                }
                // Replies to heartbeats or token frames carry other refs and are ignored; only the
                // join reply changes state.
                if (Str(msg["ref"]) is null || Str(msg["ref"]) != _joinRef)
                {
                    return;
                }
                if (Str(payload["status"]) == "ok")
                {
                    _reconnectDelay = TimeSpan.FromSeconds(1);
                    Current = State.Subscribed;
                    Log("Realtime: Waehlauftraege abonniert");
                    OnSubscribed?.Invoke();
                }
                else
                {
                    Log("Realtime: Beitritt abgelehnt");
                    Close(reconnect: true);
                }

                break;
            }

            case "system":
                if (Str(payload["status"]) == "error")
                {
                    // The error text is cut to at most 120 characters for the log; a missing
                    // message logs "unbekannt".
                    var message = Str(payload["message"])?[..Math.Min(120, Str(payload["message"])!.Length)] ?? "unbekannt";
                    Log("Realtime: Fehler (" + message + ")");
                    Close(reconnect: true);
                }
                break;

            case "postgres_changes":
            {
                if (payload["data"] is not JsonObject data
                    || Str(data["type"]) is not { } type
                    || Str(data["table"]) is not { } table)
                {
                    return;
                }

                var kind = type switch
                {
                    "INSERT" => RealtimeChangeKind.Insert,
                    "UPDATE" => RealtimeChangeKind.Update,
                    "DELETE" => RealtimeChangeKind.Delete,
                    _ => (RealtimeChangeKind?)null,
                };
                // Change types other than INSERT, UPDATE and DELETE are dropped.
                if (kind is null)
                {
                    return;
                }

                // A missing record becomes an empty object, so handlers always receive a non-null
                // Record.
                var record = data["record"] as JsonObject ?? new JsonObject();
                OnChange?.Invoke(new RealtimeChange(kind.Value, table, record));
                break;
            }

            case "phx_error":
            case "phx_close":
                // Only errors and closes on this channel's topic trigger a reconnect.
                if (Str(msg["topic"]) == Topic)
                {
                    Close(reconnect: true);
                }
                break;
        }
    }

    /// <summary>
    /// Only JSON strings count, so a numeric ref or status never matches and a missing node gives
    /// null.
    /// </summary>
    private static string? Str(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private sealed record Subscription(string Schema, string Table, string? Filter);

    public enum State
    {
        Disconnected,
        Connecting,
        Subscribed,
    }
}
