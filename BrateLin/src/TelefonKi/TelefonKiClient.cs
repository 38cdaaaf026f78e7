/*
 * HTTP side of telefon.ki, a backend of the Supabase kind: auth (password, refresh, magic-link
 * token, logout), edge functions, REST tables and RPC. Every request carries the anon key as
 * apikey and a Bearer token: the session's access token, or the anon key before sign-in. JSON is
 * snake_case with Postgres timestamps. Every failure leaves as a TelefonKiException: no answer is
 * Network, 401 is SessionExpired, any other status from 400 is Server with the server's message;
 * the auth endpoints turn a refusal into Auth (sign-in) or SessionExpired (refresh).
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrateLin.Abstractions;

namespace BrateLin.TelefonKi;

/// <summary>Adresse und Anon-Key der telefon.ki-Instanz; beides leer heisst nicht eingerichtet.</summary>
public sealed record TelefonKiConfig(string Url, string AnonKey)
{
    public bool IsConfigured => AnonKey.Length > 0
        && Uri.TryCreate(Url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}

public sealed class TelefonKiClient(TelefonKiConfig config, HttpClient http)
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        Converters = { new PostgresDateTimeConverter() },
    };

    public TelefonKiConfig Config { get; private set; } = config;

    public bool IsConfigured => Config.IsConfigured;

    public void Configure(TelefonKiConfig c) => Config = c;

    private string Basis => Config.Url.TrimEnd('/');

    /// <summary>http becomes ws and https wss: https://x.example gives wss://x.example/realtime/v1/websocket?...</summary>
    public Uri RealtimeUrl => new("ws" + Basis[4..] + "/realtime/v1/websocket?apikey="
                                  + Uri.EscapeDataString(Config.AnonKey) + "&vsn=1.0.0");

    public Task<TelefonKiSession> SignInAsync(string email, string password)
        => AuthAsync("/auth/v1/token?grant_type=password", new { email, password }, TelefonKiErrorKind.Auth, email, default);

    public Task<TelefonKiSession> VerifyTokenHashAsync(string tokenHash, string email, CancellationToken ct)
        => AuthAsync("/auth/v1/verify", new { type = "magiclink", token_hash = tokenHash }, TelefonKiErrorKind.Auth, email, ct);

    public Task<TelefonKiSession> RefreshAsync(TelefonKiSession session)
        => AuthAsync("/auth/v1/token?grant_type=refresh_token", new { refresh_token = session.RefreshToken },
            TelefonKiErrorKind.SessionExpired, session.Email, default);

    /// <summary>
    /// Abmelden ist Bestpflege: scheitert es, gilt die Sitzung lokal trotzdem als beendet. Nur diese
    /// Sitzung endet (scope=local); andere Geraete bleiben angemeldet.
    /// </summary>
    public async Task SignOutAsync(TelefonKiSession session)
    {
        try { await SendAsync(HttpMethod.Post, "/auth/v1/logout?scope=local", null, session.AccessToken, null, default).ConfigureAwait(false); }
        catch (TelefonKiException) { }
    }

    public Task<KopplungEinreichung> KopplungEinreichenAsync(string code, IDeviceInfo device, CancellationToken ct)
        => CallAsync<KopplungEinreichung>(HttpMethod.Post, "/functions/v1/softphone-kopplung", new
        {
            aktion = "einreichen",
            code,
            plattform = device.Platform,
            geraete_name = device.DeviceName,
            app_version = device.AppVersion,
        }, Config.AnonKey, ct);

    public Task<KopplungErgebnis> KopplungAbholenAsync(string kopplungId, string geraeteGeheimnis, CancellationToken ct)
        => CallAsync<KopplungErgebnis>(HttpMethod.Post, "/functions/v1/softphone-kopplung",
            new { aktion = "status", kopplung_id = kopplungId, geraete_geheimnis = geraeteGeheimnis }, Config.AnonKey, ct);

    public Task<T> InvokeAsync<T>(string name, object body, TelefonKiSession session, CancellationToken ct = default)
        => CallAsync<T>(HttpMethod.Post, "/functions/v1/" + name, body, session.AccessToken, ct);

    public Task<T> RpcAsync<T>(string name, object parameters, TelefonKiSession session, CancellationToken ct = default)
        => CallAsync<T>(HttpMethod.Post, "/rest/v1/rpc/" + name, parameters, session.AccessToken, ct);

    /// <summary>PostgREST query: each pair becomes key=value, e.g. status=eq.offen.</summary>
    public Task<T> SelectAsync<T>(string table, IEnumerable<KeyValuePair<string, string?>> query, TelefonKiSession session,
        CancellationToken ct = default)
    {
        var q = string.Join('&', query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
        return CallAsync<T>(HttpMethod.Get, "/rest/v1/" + table + "?" + q, null, session.AccessToken, ct);
    }

    private async Task<TelefonKiSession> AuthAsync(string path, object body, TelefonKiErrorKind refusal, string email, CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Post, path, body, Config.AnonKey, refusal, ct).ConfigureAwait(false);
        var a = Read<AuthAntwort>(text, path);
        return new TelefonKiSession
        {
            AccessToken = a.AccessToken,
            RefreshToken = a.RefreshToken,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(a.ExpiresIn),
            UserId = a.User?.Id ?? "",
            Email = a.User?.Email ?? email,
        };
    }

    private async Task<T> CallAsync<T>(HttpMethod method, string path, object? body, string bearer, CancellationToken ct)
        => Read<T>(await SendAsync(method, path, body, bearer, null, ct).ConfigureAwait(false), path);

    private static T Read<T>(string text, string path)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw TelefonKiException.Network("leere Antwort von " + path);
        }
        catch (JsonException)
        {
            throw TelefonKiException.Network("unerwartete Antwort von " + path);
        }
    }

    /// <summary>
    /// refusal turns a 4xx into that kind instead of SessionExpired or Server: Auth for sign-in,
    /// SessionExpired for a refresh token the server no longer takes.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string path, object? body, string bearer,
        TelefonKiErrorKind? refusal, CancellationToken ct)
    {
        if (!IsConfigured) throw TelefonKiException.Network("telefon.ki ist nicht eingerichtet");
        using var request = new HttpRequestMessage(method, Basis + path);
        request.Headers.Add("apikey", Config.AnonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        int status;
        string text;
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw TelefonKiException.Network(e.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw TelefonKiException.Network("Zeitueberschreitung");
        }
        if (status < 400) return text;
        var message = Meldung(text);
        throw (refusal, status) switch
        {
            (TelefonKiErrorKind.Auth, < 500) => TelefonKiException.Auth(message.Length > 0 ? message : $"Anmeldung abgelehnt ({status})"),
            (TelefonKiErrorKind.SessionExpired, < 500) or (_, 401) => TelefonKiException.SessionExpired(),
            _ => TelefonKiException.Server(status, message),
        };
    }

    /// <summary>The text of message, msg or error in an error body; empty where there is none.</summary>
    private static string Meldung(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is JsonObject o)
                foreach (var key in new[] { "message", "msg", "error" })
                    if (o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                        return v.GetValue<string>();
        }
        catch (JsonException) { }
        return "";
    }

    private sealed record AuthAntwort(string AccessToken, string RefreshToken, int ExpiresIn, AuthNutzer? User);

    private sealed record AuthNutzer(string Id, string? Email);
}
