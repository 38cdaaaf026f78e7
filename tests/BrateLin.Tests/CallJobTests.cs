// Jobs 4-7, 10 and 14: the phone wired as AppServices wires it, with the real SipEngine over the
// native stand-in (stubs/evvinia_sip), registered at stubs/kamailio, baresip far ends 22 and 23.
using BrateLin.Engine;
using BrateLin.Interop;
using BrateLin.Sip;
using BrateLin.Telefonie;
using BrateLin.TelefonKi;
using Xunit;

namespace BrateLin.Tests;

public sealed class FarEnds : IAsyncLifetime
{
    internal FarEnd B22 = null!, B23 = null!;

    public async Task InitializeAsync()
    {
        B22 = await FarEnd.StartAsync("22");
        B23 = await FarEnd.StartAsync("23");
    }

    public Task DisposeAsync()
    {
        B22.Dispose();
        B23.Dispose();
        return Task.CompletedTask;
    }
}

public sealed class CallJobTests(FarEnds far) : IClassFixture<FarEnds>, IAsyncLifetime
{
    const string An21 = "sip:21@127.0.0.1";
    readonly UiThread _ui = new();
    CloudHost _cloud = null!;
    Phone _p = null!;
    SipEngine _engine = null!;
    FarEnd B22 => far.B22;
    FarEnd B23 => far.B23;
    Softphone Phone => _p.Softphone;

    public async Task InitializeAsync()
    {
        B22.Forget();
        B23.Forget();
        _cloud = await CloudHost.StartAsync();
        _engine = new SipEngine(_ui.Dispatch);
        _p = new Phone(_cloud, _engine);
        await _ui.Run(Phone.Start);
        await _ui.Get(() => _p.Account.SignInAsync(CloudHost.Anna, CloudHost.AnnaPasswort)).Unwrap();
        await Until(() => Phone.Registration.IsRegistered && _p.Kontakte.Kontakte.Count > 0);
    }

    public async Task DisposeAsync()
    {
        await _ui.Run(Phone.Shutdown);
        foreach (var f in new[] { B22, B23 })
            while ((string?)(await f.Command("hangup"))["data"] is { } d && !d.Contains("no active call", StringComparison.OrdinalIgnoreCase) && d.Length > 0) { }
        _ui.Dispose();
        await _cloud.DisposeAsync();
    }

    Task Until(Func<bool> condition, int seconds = 10) => _ui.Until(condition, seconds);
    Task Do(Action action) => _ui.Run(action);

    /// <summary>Calls far end 22 and gives the call's Call-ID.</summary>
    async Task<string> Connect22()
    {
        await Do(() => Phone.Dial("22"));
        var callId = (string)(await B22.Event("CALL_INCOMING"))["id"]!;
        await B22.Command("accept");
        await Until(() => Phone.Call is { IsConnected: true });
        return callId;
    }

    [Fact]
    public async Task StartsRegistersAndAWrongPasswordFails()
    {
        Assert.Contains("stand-in", Phone.PjVersion);
        await Do(() => Phone.Apply(Phone.Settings with { Password = "falsch", Source = SipSettingsSource.Manual }));
        await Until(() => Phone.Registration is RegistrationState.Failed);
        Assert.Equal(401, ((RegistrationState.Failed)Phone.Registration).Code);
    }

    [Fact]
    public async Task DialsWithTheChosenNumberConnectsAndHangsUp()
    {
        await Do(() => Phone.SetAusgehendeRufnummer(Phone.AusgehendeRufnummerOptionen.Single(o => o.PhoneNumberId == "pn-2")));
        await Connect22();
        Assert.True(B22.Saw("X-Evvinia-CLI: pn-2"));
        await Task.Delay(1100);
        await Do(Phone.Hangup);
        await B22.Event("CALL_CLOSED");
        await Until(() => Phone.Calls.Count == 0);
        var e = _p.Anrufliste.Eintraege[0];
        Assert.Equal((AnrufArt.Ausgehend, "22", "Bernd Anrufer"), (e.Art, e.Nummer, e.Name));
        Assert.True(e.Dauer >= 1);
    }

    [Fact]
    public async Task ABusyFarEndGivesAHint()
    {
        await Do(() => Phone.Dial("22"));
        await B22.Event("CALL_INCOMING");
        await B22.Command("hangup");
        await Until(() => Phone.AnrufHinweis is not null);
        Assert.Equal("Besetzt", Phone.AnrufHinweis!.Titel);
        Assert.Contains("failed Besetzt", _p.Notifier.Events);
    }

    [Fact]
    public async Task IncomingCallRingsIsAnsweredAndEndedByTheFarEnd()
    {
        await B22.Command("dial", An21);
        await Until(() => Phone.RingingCall is not null);
        Assert.Equal("Bernd Anrufer", Phone.RingingCall!.DisplayName);
        Assert.Contains("ring standard", _p.Notifier.Events);
        await Do(Phone.Answer);
        await B22.Event("CALL_ESTABLISHED");
        await Until(() => Phone.Call is { IsConnected: true });
        Assert.Contains("silence", _p.Notifier.Events);
        await B22.Command("hangup");
        await Until(() => Phone.Calls.Count == 0);
        Assert.Equal(AnrufArt.Eingehend, _p.Anrufliste.Eintraege[0].Art);
    }

    [Theory]
    [InlineData("ablehnen", AnrufArt.Abgewiesen)]
    [InlineData("verpassen", AnrufArt.Verpasst)]
    [InlineData("nichtstoeren", AnrufArt.Abgewiesen)]
    public async Task IncomingCallDeclinedMissedOrRefused(string wie, AnrufArt art)
    {
        if (wie == "nichtstoeren") await Do(() => Phone.SetNichtStoeren(true));
        await B22.Command("dial", An21);
        if (wie != "nichtstoeren")
        {
            await Until(() => Phone.RingingCall is not null);
            if (wie == "ablehnen") await Do(Phone.Hangup);
            else await B22.Command("hangup");
        }
        await B22.Event("CALL_CLOSED");
        await Until(() => Phone.Calls.Count == 0 && _p.Anrufliste.Eintraege.Count == 1);
        Assert.Equal(art, _p.Anrufliste.Eintraege[0].Art);
        Assert.Equal(wie == "verpassen", _p.Notifier.Events.Contains("missed 22"));
        Assert.Equal(wie != "nichtstoeren", _p.Notifier.Events.Contains("ring standard"));
        Assert.Equal(wie != "verpassen", B22.Saw("486 Busy Here"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CallWaitingIsAnsweredOrRejected(bool annehmen)
    {
        await Connect22();
        await B23.Command("dial", An21);
        await Until(() => Phone.WaitingCall is not null);
        await Do(annehmen ? () => Phone.Answer(Phone.WaitingCall!) : Phone.RejectWaiting);
        if (annehmen)
        {
            await Until(() => Phone.Calls.Count == 2 && Phone.ActiveCall is { IsConnected: true, Handle: "23" } && Phone.HeldCall is { Handle: "22" });
            Assert.True(Phone.CanSwap);
        }
        else
        {
            await B23.Event("CALL_CLOSED");
            await Until(() => Phone.Calls.Count == 1 && _p.Anrufliste.Eintraege.Count == 1);
            Assert.Equal((AnrufArt.Abgewiesen, "23"), (_p.Anrufliste.Eintraege[0].Art, _p.Anrufliste.Eintraege[0].Nummer));
        }
    }

    [Fact]
    public async Task MuteHoldResumeAndDtmfReachTheFarEnd()
    {
        await Connect22();
        await Do(Phone.ToggleMute);
        Assert.True(await _ui.Get(() => Phone.Call!.Muted));
        await Do(Phone.ToggleHold);
        await Until(() => Phone.Call is { OnHold: true });
        await Tests.Phone.Eventually(() => B22.Saw("a=sendonly"));
        await Do(Phone.ToggleHold);
        await Until(() => Phone.Call is { OnHold: false });
        await Do(() => Phone.SendDtmf("5"));
        Assert.Equal("5", (string?)(await B22.Event("CALL_DTMF_START"))["param"]);
    }

    [Fact]
    public async Task BlindTransferHandsTheCallOn()
    {
        await Connect22();
        await Do(() => Phone.Transfer("23"));
        await B23.Event("CALL_INCOMING", "sip:22@127.0.0.1");
        await B23.Command("accept");
        await Until(() => Phone.Log.Any(l => l.Contains("Weiterleitung von Bernd Anrufer erfolgreich")) && Phone.Calls.Count == 0);
        Assert.Equal((AnrufArt.Ausgehend, "22"), (_p.Anrufliste.Eintraege[0].Art, _p.Anrufliste.Eintraege[0].Nummer));
    }

    [Fact]
    public async Task SecondCallSwapAndAttendedTransfer()
    {
        var callId = await Connect22();
        await Do(() => Assert.True(Phone.CanStartSecondCall));
        await Do(() => Phone.Dial("23"));
        await B23.Event("CALL_INCOMING");
        await B23.Command("accept");
        await Until(() => Phone.ActiveCall is { Handle: "23", IsConnected: true } && Phone.HeldCall is { Handle: "22" });
        await Do(Phone.SwapCalls);
        await Until(() => Phone.ActiveCall is { Handle: "22" } && Phone.HeldCall is { Handle: "23" });
        await Do(Phone.TransferAttended);
        await Until(() => Phone.Log.Any(l => l.Contains("Verbinde Carla Zeller mit Bernd Anrufer")));
        await B22.Event("CALL_INCOMING", "sip:23@127.0.0.1");
        Assert.True(B23.Saw($"Refer-To: <sip:22@127.0.0.1?Replaces={callId}%3Bto-tag%3D"));
        await Until(() => Phone.Log.Any(l => l.Contains("Weiterleitung von Carla Zeller")));
    }

    [Fact]
    public async Task ADialJobsCallCarriesItsId()
    {
        var job = await _cloud.Dashboard("waehlauftrag", new { email = CloudHost.Anna, ziel_nummer = "22" });
        await B22.Event("CALL_INCOMING");
        Assert.True(B22.Saw("X-Evvinia-Waehlauftrag: " + (string)job["id"]!));
    }

    [Fact]
    public async Task AudioDevicesAreListedAndChosen()
    {
        var devices = _engine.AudioDevices();
        Assert.Equal([true, false], devices.Select(d => d.IsCapture));
        _engine.SetAudioDevices(devices[0].Id, devices[1].Id);
        Assert.Equal(-3, Assert.Throws<SipEngineException>(() => _engine.SetAudioDevices(7, devices[1].Id)).Code);
    }

    /// <summary>Far end 22 calls the phone once it has registered anew, and the phone declines.</summary>
    async Task ReachedAfterRegistering(int registrierungenVorher)
    {
        await Until(() => Registriert > registrierungenVorher && Phone.Registration.IsRegistered);
        B22.Forget();
        await B22.Command("dial", An21);
        await Until(() => Phone.RingingCall is not null);
        await Do(Phone.Hangup);
        await B22.Event("CALL_CLOSED");
        await Until(() => Phone.Calls.Count == 0);
    }

    int Registriert => Phone.Log.Count(l => l.Contains("Registriert als"));

    Task<int> Registrierungen() => _ui.Get(() => Registriert);

    [Fact]
    public async Task StandbyWakeAndNetworkChangeRegisterAgain()
    {
        for (var i = 0; i < 3; i++)
        {
            var vorher = await Registrierungen();
            await _ui.Get(() => _p.Account.ProvisionAsync("manuell", CancellationToken.None)).Unwrap();
            await ReachedAfterRegistering(vorher);
            vorher = await Registrierungen();
            await Do(() => Phone.NetworkChanged(true, "eth0"));
            await ReachedAfterRegistering(vorher);
        }
        var davor = await Registrierungen();
        await Do(Phone.Suspend);
        Assert.True(_engine.IsSuspended);
        await Do(Phone.Resume);
        Assert.False(_engine.IsSuspended);
        await ReachedAfterRegistering(davor);

        // Ended, the phone has unregistered: the server knows it no longer.
        await Do(Phone.Shutdown);
        B22.Forget();
        await B22.Command("dial", An21);
        await B22.Event("CALL_CLOSED");
        Assert.True(B22.Saw("404 Not Found"));

        // A new start over the stored session registers again.
        _p = new Phone(_cloud, _engine = new SipEngine(_ui.Dispatch), secure: _p.Secure);
        await _ui.Run(Phone.Start);
        await ReachedAfterRegistering(0);
    }
}
