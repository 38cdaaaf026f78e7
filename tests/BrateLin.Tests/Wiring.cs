// The core classes wired as AppServices wires them, against the telefon.ki stand-in hosted in-process.
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using BrateLin.Engine;
using BrateLin.Kontakte;
using BrateLin.Sip;
using BrateLin.Telefonie;
using BrateLin.TelefonKi;
using BrateLin.Waehlauftrag;
using Microsoft.AspNetCore.Builder;

namespace BrateLin.Tests;

sealed class CloudHost : IAsyncDisposable
{
    public const string AnonKey = "lokaler-anon-key";
    public const string Anna = "anna@example.org", AnnaPasswort = "anna-passwort";
    readonly WebApplication _app;
    public readonly string Url, HttpsUrl;
    public readonly HttpClient Http = new();

    CloudHost(WebApplication app)
    {
        _app = app;
        Url = app.Urls.First(u => u.StartsWith("http:"));
        HttpsUrl = app.Urls.First(u => u.StartsWith("https:"));
    }

    public static async Task<CloudHost> StartAsync()
    {
        // Port 0 lets the OS pick a free port, so parallel hosts do not collide.
        var app = TelefonKiStandIn.Cloud.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new CloudHost(app);
    }

    /// <summary>A dashboard action of the stand-in.</summary>
    public async Task<JsonObject> Dashboard(string action, object body)
    {
        // Posts the body as JSON to /stub/{action} and returns the reply object.
        using var r = await Http.PostAsJsonAsync(Url + "/stub/" + action, body);
        return (await r.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>A client that trusts exactly the certificate the stand-in made at its start.</summary>
    public async Task<HttpClient> HttpsClientAsync()
    {
        using var cert = X509Certificate2.CreateFromPem(await Http.GetStringAsync(Url + "/stub/zertifikat"));
        var thumb = cert.Thumbprint;
        return new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == thumb });
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// Wires one app instance the way the app does: stores, engine, account, realtime, call jobs,
/// contacts, call list and softphone. Passing an earlier phone's cache or secure store lets a
/// second phone reuse that phone's saved data.
/// </summary>
sealed class Phone
{
    /// <summary>
    /// Secure may be replaced in the constructor, and Cache is set only there.
    /// </summary>
    public readonly MemoryStore Secure = new(), Settings = new(), Cache;
    public readonly RecordingNotifier Notifier = new();
    public readonly ISipEngine Engine;
    public readonly TelefonKiAccount Account;
    public readonly TelefonKiRealtime Realtime;
    public readonly WaehlauftragManager Waehlauftraege;
    public readonly Kontaktbuch Kontakte;
    public readonly Anrufliste Anrufliste;
    public readonly Softphone Softphone;
    public bool Sichtbar = true;

    public Phone(CloudHost cloud, ISipEngine engine, MemoryStore? cache = null, MemoryStore? secure = null, HttpClient? http = null)
    {
        Engine = engine;
        Cache = cache ?? new MemoryStore();
        // A supplied secure store replaces the fresh one. It holds the account session and,
        // through SipSettingsStore, SIP settings.
        Secure = secure ?? Secure;
        Account = new TelefonKiAccount(new TelefonKiClient(new TelefonKiConfig(cloud.Url, CloudHost.AnonKey), http ?? cloud.Http), Secure, new TestDevice());
        // The URL is read through a lambda, so each use sees the account's current value.
        Realtime = new TelefonKiRealtime(() => Account.RealtimeUrl);
        // IstAktiv reads Sichtbar on every query, so a test can flip the field to change whether
        // the manager treats the app as active.
        Waehlauftraege = new WaehlauftragManager(Account, Realtime) { IstAktiv = () => Sichtbar };
        Kontakte = new Kontaktbuch(Account, Cache);
        Anrufliste = new Anrufliste(Cache, Account);
        // Notifier fills both the notifier and the ringtone player role, so their events land in
        // one ordered list.
        Softphone = new Softphone(Engine, new SipSettingsStore(Secure, Settings), Account, Waehlauftraege, Notifier, Notifier, new TestDevice(),
            kontakte: Kontakte, anrufliste: Anrufliste);
    }

    public static Task Eventually(Func<bool> condition, int seconds = 10) => Eventually(() => Task.FromResult(condition()), seconds);

    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 10)
    {
        // The condition is tried before the deadline is checked, so it always runs at least once.
        // It is retried every 20 ms, about 500 tries in the default 10 s.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }
}

/// <summary>Holds the answers to contact loads until the test opens it.</summary>
sealed class KontaktTor() : DelegatingHandler(new HttpClientHandler())
{
    /// <summary>
    /// Until the test calls SetResult, responses for paths ending in /contacts are held back.
    /// </summary>
    public readonly TaskCompletionSource Offen = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request has already reached the server and been answered. Only the handover of the
        // response waits.
        var antwort = await base.SendAsync(request, ct);
        if (request.RequestUri!.AbsolutePath.EndsWith("/contacts")) await Offen.Task;
        return antwort;
    }
}

/// <summary>An engine that records what the phone asks of it and raises the events a test gives it.</summary>
sealed class FakeEngine : ISipEngine
{
    /// <summary>
    /// Log lines, one per recorded request, in call order.
    /// </summary>
    public readonly List<string> Calls = new();
    /// <summary>
    /// One counter feeds both account and call ids. For example, AddAccount then MakeCall returns
    /// 1, then 2.
    /// </summary>
    int _next;
    public event Action<SipEvent>? OnEvent;
    public bool IsRunning { get; private set; }
    public string Version => "fake";
    /// <summary>
    /// Raises the event synchronously on the caller's thread.
    /// </summary>
    public void Raise(SipEvent e) => OnEvent?.Invoke(e);
    public void Start(string userAgent, int logLevel = 3) => IsRunning = true;
    public void Shutdown() => IsRunning = false;
    public int AddAccount(SipAccountConfig cfg) { Calls.Add("add " + cfg.IdUri); return ++_next; }
    public void RemoveAccount(int accId) => Calls.Add("remove " + accId);
    /// <summary>
    /// Logs only the renew flag, not the account id.
    /// </summary>
    public void SetRegistration(int accId, bool renew) => Calls.Add("reg " + renew);
    public int MakeCall(int accId, string destUri, IReadOnlyList<string>? extraHeaders = null)
    {
        // Extra headers are joined with "|". With none, the entry ends with a space.
        Calls.Add("call " + destUri + " " + string.Join("|", extraHeaders ?? []));
        return ++_next;
    }
    public void Answer(int callId, int statusCode = 200) => Calls.Add("answer " + callId);
    public void Hangup(int callId, int statusCode = 200) => Calls.Add($"hangup {callId} {statusCode}");
    /// <summary>
    /// The remaining media and call-control members do nothing and report inactive or empty.
    /// </summary>
    public void Hold(int callId) { }
    public void Unhold(int callId) { }
    public void SendDtmf(int callId, string digits) { }
    public void Transfer(int callId, string destUri) { }
    public void TransferAttended(int callId, int destCallId) { }
    public void SetMute(int callId, bool muted) { }
    public IReadOnlyList<AudioDevice> AudioDevices() => [];
    public void SetAudioDevices(int captureId, int playbackId) { }
    public void SetAudioActive(bool active) { }
    public bool IsAudioActive => false;
    public void Suspend(bool suspended) { }
    public bool IsSuspended => false;
    public void HandleIpChange() { }
}
