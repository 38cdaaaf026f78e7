// Jobs 2-4 and 8-12 of the core against the telefon.ki stand-in, with a recording engine.
using BrateLin.Sip;
using BrateLin.Telefonie;
using BrateLin.TelefonKi;
using BrateLin.Update;
using Xunit;

namespace BrateLin.Tests;

public class AccountJobTests
{
    [Fact]
    public async Task PasswordSignInProvisionsAndRegisters()
    {
        await using var cloud = await CloudHost.StartAsync();
        var engine = new FakeEngine();
        var p = new Phone(cloud, engine);
        p.Softphone.Start();
        SipSettings? received = null;
        p.Account.SipSettingsReceived += s => received = s;

        await p.Account.SignInAsync(" anna@example.org ", CloudHost.AnnaPasswort);

        Assert.IsType<AccountPhase.Ready>(p.Account.Phase);
        Assert.Equal(new SipSettings { Domain = "127.0.0.1", Proxy = "127.0.0.1:5070", User = "21", Password = "sip-21-geheim", Transport = SipTransport.Udp, Source = SipSettingsSource.TelefonKi }, received);
        Assert.Equal(received, p.Softphone.Settings);
        Assert.Contains("add sip:21@127.0.0.1", engine.Calls);
        Assert.Equal("21", p.Account.Nebenstelle?.Nummer);
        Assert.Equal(RegistrationState.RegisteringState, p.Softphone.Registration);

        await p.Account.SignInAsync(CloudHost.Anna, "falsch");
        Assert.Equal("E-Mail oder Passwort ist falsch.", p.Account.SignInError);
    }

    [Fact]
    public async Task AppStartResumesTheStoredSession()
    {
        await using var cloud = await CloudHost.StartAsync();
        var vorher = new Phone(cloud, new FakeEngine());
        await vorher.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);

        var engine = new FakeEngine();
        var p = new Phone(cloud, engine, secure: vorher.Secure);
        // A token provider that fails once, as on a network error, is followed by another attempt.
        var provider = p.Realtime.AccessTokenProvider!;
        var versuche = 0;
        p.Realtime.AccessTokenProvider = () => ++versuche == 1 ? throw new HttpRequestException() : provider();
        p.Softphone.Start();

        Assert.True(engine.IsRunning);
        await Phone.Eventually(() => engine.Calls.Contains("add sip:21@127.0.0.1")
            && p.Waehlauftraege.RealtimeState == TelefonKiRealtime.State.Subscribed && p.Kontakte.Kontakte.Count == 3);
    }

    [Theory]
    [InlineData("freigeben", null)]
    [InlineData("ablehnen", "Die Anmeldung wurde im telefon.ki-Dashboard abgelehnt.")]
    [InlineData("abbrechen", null)]
    [InlineData("ablaufen", "Der Kopplungscode ist abgelaufen - bitte im Dashboard einen neuen erzeugen.")]
    public async Task PairingCodeSignIn(string entscheidung, string? fehler)
    {
        await using var cloud = await CloudHost.StartAsync();
        var p = new Phone(cloud, new FakeEngine());
        var code = (string)(await cloud.Dashboard("kopplung", new { email = CloudHost.Anna, gueltig_s = entscheidung == "ablaufen" ? 2 : 300 }))["code"]!;

        var anmeldung = p.Account.SignInWithCodeAsync(code.ToLowerInvariant());
        await Phone.Eventually(() => p.Account.Phase is AccountPhase.WartetAufFreigabe);
        if (entscheidung == "abbrechen") p.Account.KopplungAbbrechen();
        else if (entscheidung != "ablaufen") await cloud.Dashboard("kopplung/" + entscheidung, new { code });
        await anmeldung;

        Assert.Equal(entscheidung == "freigeben", p.Account.IsSignedIn);
        Assert.Equal(fehler, p.Account.SignInError);
        if (p.Account.IsSignedIn) Assert.Equal("21", p.Softphone.Settings.User);
        else Assert.IsType<AccountPhase.SignedOut>(p.Account.Phase);
    }

    [Theory]
    [InlineData("max_geraete", "Geraetelimit erreicht - bitte im Dashboard ein altes Geraet abmelden.", false)]
    [InlineData("ohne_nebenstelle", "Fuer deinen Benutzer ist keine Nebenstelle eingerichtet - bitte im telefon.ki-Dashboard anlegen lassen.", true)]
    [InlineData("gesperrt", "Deine Nebenstelle ist gesperrt - bitte im telefon.ki-Dashboard entsperren lassen.", true)]
    [InlineData("modul_aus", "Modul Softphone im Konto abgeschaltet", true)]
    public async Task BlockedAccountsGiveTheirReason(string sperre, string grund, bool widerrufen)
    {
        await using var cloud = await CloudHost.StartAsync();
        await cloud.Dashboard("konto", sperre switch
        {
            "max_geraete" => new { email = CloudHost.Anna, max_geraete = 0 },
            "ohne_nebenstelle" => new { email = CloudHost.Anna, ohne_nebenstelle = true },
            "gesperrt" => (object)new { email = CloudHost.Anna, gesperrt = true },
            _ => new { email = CloudHost.Anna, modul_aktiv = false },
        });
        var p = new Phone(cloud, new FakeEngine());
        var revoked = false;
        p.Account.SipRevoked += () => revoked = true;

        await p.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);

        Assert.Equal(new AccountPhase.Blocked(grund), p.Account.Phase);
        Assert.Equal(widerrufen, revoked);
        Assert.False(p.Softphone.Settings.IsComplete);
    }

    [Fact]
    public async Task ExpiredSessionIsRenewedAndContactsAreCachedPerUser()
    {
        await using var cloud = await CloudHost.StartAsync();
        var p = new Phone(cloud, new FakeEngine());
        await p.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);
        var alt = p.Account.Session!.AccessToken;
        await cloud.Dashboard("sitzung-ablaufen", new { email = CloudHost.Anna });

        await p.Kontakte.AktualisierenAsync();

        Assert.NotEqual(alt, p.Account.Session!.AccessToken);
        Assert.Equal(["Bernd Anrufer", "Werbung AG", "Carla Zeller"], p.Kontakte.Kontakte.Select(k => k.Anzeigename));
        Assert.Equal("Bernd Anrufer", p.Kontakte.Name("sip:22@127.0.0.1"));
        Assert.Equal("Bernd Anrufer", p.Kontakte.Name("+49 211 555022"));
        Assert.Equal(["Carla Zeller"], p.Kontakte.Suche("zell").Select(k => k.Anzeigename));

        // A new start with the same stores shows the cached book before any load.
        var neu = new Phone(cloud, new FakeEngine(), p.Cache, p.Secure);
        Assert.Equal(3, neu.Kontakte.Kontakte.Count);
        Assert.False(neu.Kontakte.IstVeraltet);

        // A user who signs in while the previous user's load is running gets a load of their own.
        var tor = new KontaktTor();
        var wechsel = new Phone(cloud, new FakeEngine(), http: new HttpClient(tor));
        await wechsel.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);
        await wechsel.Account.SignOutAsync();
        await wechsel.Account.SignInAsync("bernd@example.org", "bernd-passwort");
        tor.Offen.SetResult();
        await Phone.Eventually(() => wechsel.Kontakte.AktualisiertAm is not null);
        Assert.Empty(wechsel.Kontakte.Kontakte);
    }

    [Fact]
    public async Task DialJobIsPushedClaimedCalledAndReported()
    {
        await using var cloud = await CloudHost.StartAsync();
        var engines = new[] { new FakeEngine(), new FakeEngine() };
        var phones = engines.Select(e => new Phone(cloud, e)).ToArray();
        foreach (var (p, e) in phones.Zip(engines))
        {
            p.Softphone.Start();
            await p.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);
            e.Raise(new RegStateEvent { Active = true, StatusCode = 200, Uri = "sip:21@127.0.0.1" });
            await Phone.Eventually(() => p.Waehlauftraege.RealtimeState == TelefonKiRealtime.State.Subscribed);
        }

        var job = await cloud.Dashboard("waehlauftrag", new { email = CloudHost.Anna, ziel_nummer = "0211 555-022", anzeigename = "Bernd", quelle = "CRM" });
        var id = (string)job["id"]!;
        var p0 = phones[0];
        await Phone.Eventually(async () => ((await p0.Account.SelectAsync<List<WaehlauftragZeile>>("telefonie_waehlauftraege",
            new() { ["id"] = "eq." + id })).Single().Status == "gestartet"));

        var anrufe = engines.SelectMany(e => e.Calls).Where(c => c.StartsWith("call ")).ToList();
        Assert.Equal($"call sip:0211555022@127.0.0.1 X-Evvinia-Waehlauftrag: {id}", Assert.Single(anrufe));
        var verlierer = phones.Single(p => !p.Softphone.Calls.Any());
        Assert.Contains(verlierer.Softphone.Log, l => l.Contains("Waehlauftrag (Realtime): anderes Geraet bzw. "));

        // With the window hidden a job is announced, and a tap on the notification dials it.
        foreach (var p in phones) p.Sichtbar = false;
        var zweiter = (string)(await cloud.Dashboard("waehlauftrag", new { email = CloudHost.Anna, ziel_nummer = "23", anzeigename = "Carla" }))["id"]!;
        await Phone.Eventually(() => verlierer.Notifier.Events.Contains("job Carla"));
        verlierer.Waehlauftraege.Angetippt(Guid.Parse(zweiter));
        await Phone.Eventually(() => ((FakeEngine)verlierer.Engine).Calls.Contains($"call sip:23@127.0.0.1 X-Evvinia-Waehlauftrag: {zweiter}"));
    }

    [Fact]
    public async Task CallListKeepsAnsweredMissedAndOutgoingCalls()
    {
        await using var cloud = await CloudHost.StartAsync();
        var engine = new FakeEngine();
        var p = new Phone(cloud, engine);
        p.Softphone.Start();
        await p.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);
        await p.Kontakte.AktualisierenAsync();
        engine.Raise(new RegStateEvent { Active = true, StatusCode = 200, Uri = "sip:21@127.0.0.1" });

        engine.Raise(new IncomingCallEvent { CallId = 101, RemoteUri = "sip:22@127.0.0.1" });
        p.Softphone.Answer();
        engine.Raise(new CallStateEvent { CallId = 101, State = CallState.Confirmed, Incoming = true });
        await Task.Delay(1100);
        engine.Raise(new CallStateEvent { CallId = 101, State = CallState.Disconnected, LastStatus = 200, Incoming = true });
        engine.Raise(new IncomingCallEvent { CallId = 102, RemoteUri = "sip:23@127.0.0.1" });
        engine.Raise(new CallStateEvent { CallId = 102, State = CallState.Disconnected, LastStatus = 487, Incoming = true });
        p.Softphone.Dial("22");
        var raus = p.Softphone.Calls.Single().Id;
        engine.Raise(new CallStateEvent { CallId = raus, State = CallState.Confirmed });
        engine.Raise(new CallStateEvent { CallId = raus, State = CallState.Disconnected, LastStatus = 200 });

        var liste = p.Anrufliste;
        Assert.Equal([(AnrufArt.Ausgehend, "Bernd Anrufer"), (AnrufArt.Verpasst, "Carla Zeller"), (AnrufArt.Eingehend, "Bernd Anrufer")],
            liste.Eintraege.Select(e => (e.Art, e.Anzeigename)));
        Assert.Equal([0, 0], liste.Eintraege.Take(2).Select(e => e.Dauer));
        Assert.True(liste.Eintraege[2].Dauer >= 1);
        Assert.Equal(1, liste.VerpassteAnrufe);
        liste.Entfernen(liste.Eintraege[1].Id);
        Assert.Equal((2, 0), (liste.Eintraege.Count, liste.VerpassteAnrufe));
        liste.Leeren();
        Assert.Empty(liste.Eintraege);
    }

    sealed record WaehlauftragZeile(string Id, string Status);

    [Fact]
    public async Task SignOutRevokesDeviceSipAndCallList()
    {
        await using var cloud = await CloudHost.StartAsync();
        var p = new Phone(cloud, new FakeEngine());
        var anderes = new Phone(cloud, new FakeEngine());
        await anderes.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);
        p.Softphone.Start();
        await p.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort);
        p.Anrufliste.Eintragen(AnrufArt.Ausgehend, new ActiveCall { RemoteUri = "sip:22@127.0.0.1" });
        var revoked = false;
        p.Account.SipRevoked += () => revoked = true;

        await p.Account.SignOutAsync();

        Assert.True(revoked);
        Assert.False(p.Softphone.Settings.IsComplete);
        Assert.Empty(p.Anrufliste.Eintraege);
        Assert.Empty(p.Kontakte.Kontakte);
        var konto = await cloud.Dashboard("konto", new { email = CloudHost.Anna });
        Assert.Single(konto["geraete"]!.AsArray());
        Assert.IsType<AccountPhase.SignedOut>(p.Account.Phase);
        // The user's other device stays signed in.
        await anderes.Kontakte.AktualisierenAsync();
        Assert.Equal((true, 3), (anderes.Account.IsSignedIn, anderes.Kontakte.Kontakte.Count));
    }

    [Theory]
    [InlineData("2.0.0", false, UpdateStage.Bereit)]
    [InlineData("1.0.0", false, UpdateStage.Keins)]
    [InlineData("2.0.0", true, UpdateStage.Fehler)]
    public async Task UpdateIsDownloadedAndHashChecked(string version, bool falscherHash, UpdateStage stage)
    {
        await using var cloud = await CloudHost.StartAsync();
        await cloud.Dashboard("update", new { version, falscher_hash = falscherHash });
        using var http = await cloud.HttpsClientAsync();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var flow = new UpdateFlow(new UpdateChecker(http, cloud.HttpsUrl + "/updates/manifest.json", "1.0.0"), dir);

        await flow.PruefenAsync(force: true);

        Assert.Equal(stage, flow.Stage);
        Assert.Equal(stage == UpdateStage.Keins ? null : version, flow.Manifest?.Version);
        Assert.Equal(stage == UpdateStage.Bereit, File.Exists(Path.Combine(dir, $"BrateLinSetup-{version}.exe")));
        Assert.Equal(stage == UpdateStage.Fehler ? "Pruefsumme des Installers stimmt nicht - Download verworfen." : null, flow.Fehler);
    }
}
