/*
 * Tests for the core model: SIP event parsing from JSON wire messages, SIP account settings and
 * the account config derived from them, the settings store, active-call display logic, and
 * building a dial job from claim data. Each test builds inputs inline and compares whole values or
 * tuples, so a single assertion covers several derived fields at once.
 */
using BrateLin.Sip;
using BrateLin.Waehlauftrag;
using Xunit;

namespace BrateLin.Tests;

public class CoreModelTests
{
    [Fact]
    public void SipEventParseReadsEveryWireType()
    {
        // Whole-object equality also checks the fields that are not set, so any field the parser
        // fills without being asked would make this fail.
        Assert.Equal(new RegStateEvent { AccId = 0, Active = true, StatusCode = 200, Reason = "OK", Uri = "sip:21@h" },
            SipEvent.Parse("""{"type":"reg_state","acc_id":0,"active":true,"status_code":200,"reason":"OK","uri":"sip:21@h"}"""));
        var inc = Assert.IsType<IncomingCallEvent>(SipEvent.Parse(
            """{"type":"incoming_call","call_id":3,"acc_id":0,"remote_uri":"sip:22@h","remote_contact":"<sip:22@1.2.3.4>","call_id_header":"x","ringtone":"klassik"}"""));
        Assert.Equal((3, "sip:22@h", "klassik"), (inc.CallId, inc.RemoteUri, inc.Ringtone));
        var cs = Assert.IsType<CallStateEvent>(SipEvent.Parse(
            """{"type":"call_state","call_id":3,"state":"CONFIRMED","last_status":200,"last_reason":"OK","incoming":true,"connect_duration_ms":5}"""));
        Assert.Equal((CallState.Confirmed, 200, true, 5), (cs.State, cs.LastStatus, cs.Incoming, cs.ConnectDurationMs));
        // The state name is matched case-sensitively: lowercase "confirmed" falls back to Unknown
        // instead of Confirmed. The event still parses even though call_id is missing.
        Assert.Equal(CallState.Unknown, Assert.IsType<CallStateEvent>(SipEvent.Parse("""{"type":"call_state","state":"confirmed"}""")).State);
        // remote_hold is false in the JSON and absent from the expected object, so this also
        // checks that false and the default compare equal.
        Assert.Equal(new CallMediaStateEvent { CallId = 1, AudioActive = true, LocalHold = true },
            SipEvent.Parse("""{"type":"call_media_state","call_id":1,"audio_active":true,"local_hold":true,"remote_hold":false}"""));
        Assert.True(Assert.IsType<TransferStatusEvent>(SipEvent.Parse("""{"type":"transfer_status","call_id":1,"status_code":200,"reason":"OK","final":true}""")).IsFinal);
        Assert.Equal("sip:23@h", Assert.IsType<TransferRequestEvent>(SipEvent.Parse("""{"type":"transfer_request","call_id":1,"dst_uri":"sip:23@h"}""")).DstUri);
        Assert.Equal("5", Assert.IsType<DtmfEvent>(SipEvent.Parse("""{"type":"dtmf","call_id":1,"digit":"5"}""")).Digit);
        Assert.Equal(new LogEvent { Level = 1, Msg = "m" }, SipEvent.Parse("""{"type":"log","level":1,"msg":"m"}"""));
        Assert.Equal(new ErrorEvent { Title = "t", Status = 7, Reason = "r" }, SipEvent.Parse("""{"type":"error","title":"t","status":7,"reason":"r"}"""));
        Assert.Equal(new IpChangeEvent { Done = true, Status = 0 }, SipEvent.Parse("""{"type":"ip_change","done":true,"status":0}"""));
        Assert.Equal(new EngineStateEvent { State = "started" }, SipEvent.Parse("""{"type":"engine_state","state":"started"}"""));
    }

    /// <summary>
    /// Each case must yield null rather than throw: an unknown type name, a missing type, a type
    /// that is not a string, a JSON array, a field of the wrong type, and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"nope"}""")]
    [InlineData("""{"call_id":1}""")]
    [InlineData("""{"type":5}""")]
    [InlineData("""[1,2]""")]
    [InlineData("""{"type":"dtmf","call_id":"x"}""")]
    [InlineData("kein json")]
    public void SipEventParseGivesNullForUnknownOrBadInput(string json) => Assert.Null(SipEvent.Parse(json));

    [Fact]
    public void SipSettingsCompleteOnlyWithDomainUserAndPassword()
    {
        var s = new SipSettings { Domain = "sip.example.org", User = "21", Password = "pw" };
        Assert.True(s.IsComplete);
        Assert.Equal("21@sip.example.org", s.DisplayAddress);
        // The with-copies change one field each, so each false result is caused by that field
        // alone.
        Assert.False((s with { Password = "" }).IsComplete);
        Assert.False((s with { Domain = "" }).IsComplete);
        Assert.False(new SipSettings().IsComplete);
    }

    /// <summary>
    /// The registrar gets a transport parameter only for TCP and TLS, never for UDP. An empty proxy
    /// gives a null ProxyUri. A proxy gets ";lr" and then the same transport parameter, and any
    /// port such as 5061 is kept.
    /// </summary>
    [Theory]
    [InlineData(SipTransport.Udp, "", "sip:sip.example.org", null)]
    [InlineData(SipTransport.Tcp, "", "sip:sip.example.org;transport=tcp", null)]
    [InlineData(SipTransport.Tls, "proxy.example.org:5061", "sip:sip.example.org;transport=tls", "sip:proxy.example.org:5061;lr;transport=tls")]
    [InlineData(SipTransport.Udp, "proxy.example.org", "sip:sip.example.org", "sip:proxy.example.org;lr")]
    public void AccountConfigFollowsTransportAndProxy(SipTransport transport, string proxy, string registrar, string? proxyUri)
    {
        var cfg = new SipSettings { Domain = "sip.example.org", User = "21", Password = "pw", Transport = transport, Proxy = proxy }.AccountConfig;
        Assert.Equal(("sip:21@sip.example.org", registrar, proxyUri, "21", "pw", transport),
            (cfg.IdUri, cfg.RegistrarUri, cfg.ProxyUri, cfg.User, cfg.Password, cfg.Transport));
    }

    [Fact]
    public void SipSettingsStoreKeepsPasswordSecureAndClears()
    {
        var secure = new MemoryStore();
        var settings = new MemoryStore();
        var store = new SipSettingsStore(secure, settings);
        var s = new SipSettings { Domain = "d", Proxy = "p", User = "u", Password = "geheim", Transport = SipTransport.Tcp, Source = SipSettingsSource.TelefonKi };
        store.Save(s);
        Assert.Equal(s, store.Load());
        // The plain settings store must not hold the password anywhere. Load still returns it, so
        // it has to come from the secure store.
        Assert.DoesNotContain("geheim", settings.Values.Values);
        store.Clear();
        // After Clear, Load returns a default settings value, and the secure store is left with no
        // entries.
        Assert.Equal(new SipSettings(), store.Load());
        Assert.Empty(secure.Values);
    }

    [Fact]
    public void ActiveCallNamesAndRinging()
    {
        // RemoteUri is in display-name form. Handle takes the user part between "sip:" and "@",
        // which drops the quoted name, the host and the ";user=phone" parameter.
        var c = new ActiveCall { Id = 1, RemoteUri = "\"Anna\" <sip:0211123@sip.example.org;user=phone>", Incoming = true, State = CallState.Incoming };
        Assert.Equal("0211123", c.Handle);
        Assert.Equal("0211123", c.DisplayName);
        // A contact name, once set, replaces the handle as the display name.
        Assert.Equal("Anna Muster", (c with { KontaktName = "Anna Muster" }).DisplayName);
        Assert.True(c.IsRingingIncoming);
        Assert.False((c with { State = CallState.Connecting }).IsRingingIncoming);
        // Ringing needs both an incoming call and the Incoming state. Connecting on an incoming
        // call and Early on an outgoing call both give false.
        Assert.False((c with { Incoming = false, State = CallState.Early }).IsRingingIncoming);
        Assert.Equal("Gehalten", (c with { State = CallState.Confirmed, OnHold = true }).StateText);
        // A URI without "sip:" and "@" is returned unchanged as the handle.
        Assert.Equal("anonymous", new ActiveCall { RemoteUri = "anonymous" }.Handle);
    }

    /// <summary>
    /// The id must parse as a GUID. The target number keeps its digits and drops separators, so
    /// "0211 / 123-4" becomes "02111234" even when a canonical form exists. The canonical form is
    /// used only when the number is empty. Letters in the number, or no number at all, give null.
    /// </summary>
    [Theory]
    [InlineData("kein-guid", "0211 123", null, null)]
    [InlineData("0b4c2f0e-5a7e-4c1e-9d55-2f4f6a1e0c11", "", null, null)]
    [InlineData("0b4c2f0e-5a7e-4c1e-9d55-2f4f6a1e0c11", "0211 abc", null, null)]
    [InlineData("0b4c2f0e-5a7e-4c1e-9d55-2f4f6a1e0c11", "0211 / 123-4", "+492111234", "02111234")]
    [InlineData("0b4c2f0e-5a7e-4c1e-9d55-2f4f6a1e0c11", "", "+492111234", "+492111234")]
    [InlineData("0b4c2f0e-5a7e-4c1e-9d55-2f4f6a1e0c11", "(22)", "22", "22")]
    public void WaehlauftragFromNeedsIdAndDialableNumber(string id, string nummer, string? kanonisch, string? erwartet)
    {
        var daten = new WaehlauftragClaimAntwort.AuftragDaten
        {
            Id = id, ZielNummer = nummer, Anzeigename = " Kunde ", Kontext = new() { Quelle = "CRM" },
            ZielNummerKanonisch = kanonisch,
        };
        // The first Waehlauftrag names the namespace and the second the type, since both share one
        // name.
        var a = Waehlauftrag.Waehlauftrag.From(daten);
        Assert.Equal(erwartet, a?.ZielNummer);
        // The display name is trimmed, and Quelle is taken from the nested context.
        if (a is not null) Assert.Equal(("Kunde", "CRM"), (a.DisplayName, a.Quelle));
    }
}
