/*
 * Tests TelefonKiClient against a handler that records every request and answers each one with a
 * single canned status and body. Covered are request URLs, keys and bodies, reading snake_case
 * JSON with Postgres-style timestamps, sign-in, how HTTP and parsing failures become
 * TelefonKiErrorKind values, and that an unconfigured client fails without sending.
 */
using System.Net;
using BrateLin.TelefonKi;
using Xunit;

namespace BrateLin.Tests;

public class TelefonKiClientTests
{
    /// <summary>
    /// Records each request and its body text, read synchronously. A request without content
    /// records "". The answer function then supplies the response.
    /// </summary>
    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<HttpRequestMessage> Requests = new();
        public readonly List<string> Bodies = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            Bodies.Add(request.Content?.ReadAsStringAsync(ct).Result ?? "");
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Signed-in session for calls that need a user token. It expires an hour after the class
    /// loads.
    /// </summary>
    static readonly TelefonKiSession Session = new()
    {
        AccessToken = "tok", RefreshToken = "ref", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1), UserId = "u1", Email = "a@b.de",
    };

    static (TelefonKiClient, Handler) Client(HttpStatusCode status, string body)
    {
        var h = new Handler(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });
        // The base URL ends with a slash. The asserted URLs below show that paths are still joined
        // with a single slash.
        return (new TelefonKiClient(new TelefonKiConfig("https://tk.example.org/", "anon"), new HttpClient(h)), h);
    }

    [Fact]
    public async Task SendsKeysAndReadsSnakeCaseWithPostgresTimes()
    {
        // "laeuft_ab" uses the Postgres text form, with a space and a "+00" offset. The client
        // must read it as 20:33:45 UTC.
        var (c, h) = Client(HttpStatusCode.OK, """{"kopplung_id":"k1","geraete_geheimnis":"g","laeuft_ab":"2026-04-12 20:33:45+00","abfrage_intervall_s":3}""");
        var e = await c.KopplungEinreichenAsync("ABCDEFGH", new TestDevice(), default);
        Assert.Equal(("k1", "g", 3), (e.KopplungId, e.GeraeteGeheimnis, e.AbfrageIntervallS));
        Assert.Equal(new DateTimeOffset(2026, 4, 12, 20, 33, 45, TimeSpan.Zero), e.LaeuftAb);
        var r = h.Requests[0];
        Assert.Equal("https://tk.example.org/functions/v1/softphone-kopplung", r.RequestUri!.ToString());
        Assert.Equal("anon", r.Headers.GetValues("apikey").Single());
        // Before sign-in, the function call sends the anon key both as apikey and as the bearer
        // token.
        Assert.Equal("Bearer anon", r.Headers.Authorization!.ToString());
        Assert.Contains("\"geraete_name\":\"Testrechner\"", h.Bodies[0]);

        await c.SelectAsync<List<object>>("contacts", new Dictionary<string, string?> { ["status"] = "eq.offen", ["limit"] = "5" }, Session)
            .ContinueWith(_ => { });
        // With a session, the bearer switches to its access token.
        Assert.Equal("Bearer tok", h.Requests[1].Headers.Authorization!.ToString());
        Assert.Equal("/rest/v1/contacts?status=eq.offen&limit=5", h.Requests[1].RequestUri!.PathAndQuery);
        // The realtime URL turns https into wss and carries the anon key and the protocol version
        // in the query.
        Assert.Equal("wss://tk.example.org/realtime/v1/websocket?apikey=anon&vsn=1.0.0", c.RealtimeUrl.ToString());
    }

    [Fact]
    public async Task SignInReadsSessionAndRefusalIsAuth()
    {
        var (ok, _) = Client(HttpStatusCode.OK, """{"access_token":"a","refresh_token":"r","expires_in":3600,"user":{"id":"u1","email":"x@y.de"}}""");
        var s = await ok.SignInAsync("x@y.de", "pw");
        Assert.Equal(("a", "r", "u1", "x@y.de"), (s.AccessToken, s.RefreshToken, s.UserId, s.Email));
        // expires_in 3600 puts expiry an hour ahead, so the session is not expired.
        Assert.False(s.IsExpired(TimeProvider.System));

        var (bad, _) = Client(HttpStatusCode.BadRequest, """{"msg":"E-Mail oder Passwort falsch"}""");
        var e = await Assert.ThrowsAsync<TelefonKiException>(() => bad.SignInAsync("x@y.de", "falsch"));
        Assert.Equal((TelefonKiErrorKind.Auth, "E-Mail oder Passwort falsch"), (e.Kind, e.Message));
        // The same 400 answer on refresh counts as SessionExpired and not Auth.
        var r = await Assert.ThrowsAsync<TelefonKiException>(() => bad.RefreshAsync(Session));
        Assert.Equal(TelefonKiErrorKind.SessionExpired, r.Kind);
    }

    /// <summary>
    /// 401 becomes SessionExpired with status 0 and a fixed text. Other error statuses keep their
    /// code and take the message from "message" or "error", or "" for a non-JSON body. A 200 with
    /// an unreadable body is Network, naming the path.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, """{"message":"JWT expired"}""", TelefonKiErrorKind.SessionExpired, 0, "Die telefon.ki-Anmeldung ist abgelaufen - bitte neu anmelden.")]
    [InlineData(HttpStatusCode.Conflict, """{"error":"Gerätelimit erreicht"}""", TelefonKiErrorKind.Server, 409, "Gerätelimit erreicht")]
    [InlineData(HttpStatusCode.Locked, """{"message":"gesperrt"}""", TelefonKiErrorKind.Server, 423, "gesperrt")]
    [InlineData(HttpStatusCode.InternalServerError, "<html>", TelefonKiErrorKind.Server, 500, "")]
    [InlineData(HttpStatusCode.OK, "kein json", TelefonKiErrorKind.Network, 0, "Keine Verbindung zu telefon.ki: unerwartete Antwort von /functions/v1/softphone-provision")]
    public async Task FailuresMapToKinds(HttpStatusCode status, string body, TelefonKiErrorKind kind, int code, string message)
    {
        var (c, _) = Client(status, body);
        var e = await Assert.ThrowsAsync<TelefonKiException>(() => c.InvokeAsync<SoftphoneProvisioning.Status>("softphone-provision", new { aktion = "status" }, Session));
        Assert.Equal((kind, code, message), (e.Kind, e.Status, e.Message));
    }

    [Fact]
    public async Task NoAnswerIsNetworkAndUnconfiguredSendsNothing()
    {
        // A thrown HttpRequestException, as for a refused connection, maps to Network.
        var h = new Handler(_ => throw new HttpRequestException("Verbindung verweigert"));
        var c = new TelefonKiClient(new TelefonKiConfig("http://127.0.0.1:9", "anon"), new HttpClient(h));
        var e = await Assert.ThrowsAsync<TelefonKiException>(() => c.RpcAsync<object>("x", new { }, Session));
        Assert.Equal(TelefonKiErrorKind.Network, e.Kind);

        // An empty config makes IsConfigured false. Sign-in then fails as Network before sending,
        // as the single recorded request shows.
        var leer = new TelefonKiClient(new TelefonKiConfig("", ""), new HttpClient(h));
        Assert.False(leer.IsConfigured);
        Assert.Equal(TelefonKiErrorKind.Network, (await Assert.ThrowsAsync<TelefonKiException>(() => leer.SignInAsync("a", "b"))).Kind);
        Assert.Single(h.Requests);
        // Signing out while unconfigured completes without throwing.
        await leer.SignOutAsync(Session);
    }
}
