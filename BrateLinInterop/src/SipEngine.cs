/*
 * Wraps the native library's C functions in a managed engine. Each account, call or audio method
 * forwards to one import, and a nonzero return becomes a SipEngineException that names the native
 * operation. Strings passed inside structs are copied into unmanaged memory by Utf8Buffer, which
 * wipes and frees them when the owning method returns. Native events arrive on a static unmanaged
 * callback. It copies and frees the UTF-8 text, then uses the static instance to post delivery
 * through the dispatcher. Delivery writes the raw JSON to the log, parses it, and raises OnEvent
 * only while the engine reports running.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BrateLin.Engine;
using BrateLin.Sip;

namespace BrateLin.Interop;

/// <summary>
/// SIP engine over the native <c>evvinia_sip</c> library via P/Invoke.
/// Events are posted back through the caller's dispatcher.
/// </summary>
public sealed class SipEngine : ISipEngine
{
    /// <summary>The single registered instance: the unmanaged callback is
    /// static, so it can only reach a static.</summary>
    private static SipEngine? s_current;

    /// <summary>
    /// Every event delivery goes through this action, so OnEvent handlers and the raw log run
    /// wherever the supplied action schedules them.
    /// </summary>
    private readonly Action<Action> _dispatch;  // marshal onto the UI thread
    private readonly Action<string>? _rawLog;   // every raw event

    public event Action<SipEvent>? OnEvent;
    public bool IsRunning { get; private set; }

    public SipEngine(Action<Action> dispatch, Action<string>? rawLog = null)
    {
        _dispatch = dispatch;
        _rawLog = rawLog;
    }

    public unsafe string? Version
    {
        get
        {
            // A missing native library reads as "?" instead of throwing, and so does a null
            // pointer from tsip_version.
            try { return Utf8Buffer.Read(NativeMethods.Version()) ?? "?"; }
            catch (DllNotFoundException) { return "?"; }
        }
    }

    /// <summary>
    /// Registers this instance for the static callback before tsip_init, so events of the start
    /// itself find it; a missing library is LibraryMissing.
    /// </summary>
    public unsafe void Start(string userAgent, int logLevel = 3)
    {
        if (IsRunning) throw new SipEngineException(-2, "tsip_init");
        using var u = new Utf8Buffer();
        var cfg = new NativeMethods.Config { UserAgent = u.Add(userAgent), LogLevel = logLevel };
        s_current = this;
        int rc;
        try { rc = NativeMethods.Init(&cfg, &EventCallback); }
        catch (DllNotFoundException e)
        {
            s_current = null;
            throw new SipEngineException(SipEngineException.LibraryMissing, "tsip_init", e.Message);
        }
        if (rc != NativeMethods.Ok)
        {
            s_current = null;
            throw new SipEngineException(rc, "tsip_init");
        }
        IsRunning = true;
    }

    public void Shutdown()
    {
        // Returns early when not running, so repeated Shutdown or Dispose calls reach the native
        // shutdown at most once.
        if (!IsRunning) return;
        // IsRunning is cleared before the native shutdown, so events already queued on the
        // dispatcher are dropped by Deliver instead of being raised.
        IsRunning = false;
        var rc = NativeMethods.Shutdown();
        // With the static instance cleared, the callback discards any later events after freeing
        // their text.
        s_current = null;
        // A failed native shutdown is written to the raw log as a synthetic log event rather than
        // thrown, so Dispose does not throw for it.
        if (rc != NativeMethods.Ok)
            _rawLog?.Invoke("{\"type\":\"log\",\"level\":1,\"msg\":\"tsip_shutdown: " + SipEngineException.Describe(rc) + "\"}");
    }

    // === Accounts ===

    public unsafe int AddAccount(SipAccountConfig cfg)
    {
        // The pointers placed in the struct below stay valid only until this method returns, when
        // the buffer scrubs and frees every copy.
        using var u = new Utf8Buffer();
        var p = new NativeMethods.AccountConfig
        {
            IdUri = u.Add(cfg.IdUri),
            RegistrarUri = u.Add(cfg.RegistrarUri),
            ProxyUri = u.Add(cfg.ProxyUri),
            AuthRealm = u.Add("*"),               // challenge any realm
            AuthUser = u.Add(cfg.User),
            AuthPassword = u.Add(cfg.Password),
            Transport = (int)cfg.Transport,
            Srtp = (int)cfg.Srtp,
            RegTimeoutS = cfg.RegTimeoutSeconds,
            ContactUriParams = u.Add(string.IsNullOrEmpty(cfg.ContactUriParams) ? null : cfg.ContactUriParams),
        };
        // A non-negative return is the new account id, and a negative one is an error code.
        var id = NativeMethods.AccountAdd(&p);
        if (id < 0) throw new SipEngineException(id, "tsip_account_add");
        return id;
    }

    public void RemoveAccount(int accId) => Check(NativeMethods.AccountRemove(accId), "tsip_account_remove");

    public void SetRegistration(int accId, bool renew)
        => Check(NativeMethods.AccountSetRegistration(accId, renew ? 1 : 0), "tsip_account_set_registration");

    // === Calls ===

    public int MakeCall(int accId, string destUri, IReadOnlyList<string>? extraHeaders = null)
    {
        // One "Header: value" per line.
        string? headers = extraHeaders is { Count: > 0 }
            ? string.Join('\n', extraHeaders)
            : null;
        // A null or empty header list passes a null pointer; for example, ["X-A: 1","X-B: 2"]
        // becomes "X-A: 1\nX-B: 2", which the generated stub marshals as UTF-8.
        var id = NativeMethods.CallMakeEx(accId, destUri, headers);
        if (id < 0) throw new SipEngineException(id, "tsip_call_make");
        return id;
    }

    /// <summary>
    /// Both answer and hangup default the status code to 200. Each call action passes straight to
    /// its native function and throws on any nonzero result.
    /// </summary>
    public void Answer(int callId, int statusCode = 200) => Check(NativeMethods.CallAnswer(callId, statusCode), "tsip_call_answer");
    public void Hangup(int callId, int statusCode = 200) => Check(NativeMethods.CallHangup(callId, statusCode), "tsip_call_hangup");
    public void Hold(int callId) => Check(NativeMethods.CallHold(callId), "tsip_call_hold");
    public void Unhold(int callId) => Check(NativeMethods.CallUnhold(callId), "tsip_call_unhold");
    public void SendDtmf(int callId, string digits) => Check(NativeMethods.CallSendDtmf(callId, digits), "tsip_call_send_dtmf");
    public void Transfer(int callId, string destUri) => Check(NativeMethods.CallTransfer(callId, destUri), "tsip_call_transfer");
    public void TransferAttended(int callId, int destCallId) => Check(NativeMethods.CallTransferAttended(callId, destCallId), "tsip_call_transfer_attended");
    public void SetMute(int callId, bool muted) => Check(NativeMethods.CallSetMute(callId, muted ? 1 : 0), "tsip_call_set_mute");

    // === Audio devices ===

    public unsafe IReadOnlyList<AudioDevice> AudioDevices()
    {
        // The native side returns an allocated JSON string, and the finally returns it through
        // FreeString even if parsing throws. A null pointer yields an empty list with nothing to
        // free.
        var p = NativeMethods.AudioDevicesJson();
        if (p == null) return Array.Empty<AudioDevice>();
        try { return ParseAudioDevices(Utf8Buffer.Read(p) ?? "[]"); }
        finally { NativeMethods.FreeString(p); }
    }

    public void SetAudioDevices(int captureId, int playbackId)
        => Check(NativeMethods.AudioSetDevices(captureId, playbackId), "tsip_audio_set_devices");

    public void SetAudioActive(bool active)
        => Check(NativeMethods.AudioSetActive(active ? 1 : 0), "tsip_audio_set_active");

    /// <summary>
    /// Only a return of exactly 1 counts as active, so any other value reads as inactive.
    /// </summary>
    public bool IsAudioActive => NativeMethods.AudioIsActive() == 1;

    public void Suspend(bool suspended) => Check(NativeMethods.Suspend(suspended ? 1 : 0), "tsip_suspend");

    /// <summary>
    /// IsRunning is checked first, so the native library is not queried once the engine has
    /// stopped.
    /// </summary>
    public bool IsSuspended
        => IsRunning && NativeMethods.IsSuspended() == 1;

    public void HandleIpChange() => Check(NativeMethods.HandleIpChange(), "tsip_handle_ip_change");

    public void Dispose() => Shutdown();

    // === internals ===

    /// <summary>
    /// Parse a device inventory — pure, so it is testable without the
    /// native library. Malformed input yields an empty inventory
    /// rather than throwing.
    /// </summary>
    internal static IReadOnlyList<AudioDevice> ParseAudioDevices(string json)
    {
        try
        {
            // A JSON literal null deserializes to null and becomes an empty list. Exceptions other
            // than JsonException propagate.
            return JsonSerializer.Deserialize<List<AudioDevice>>(json, SipEvent.JsonOptions)
                ?? new List<AudioDevice>();
        }
        catch (JsonException) { return Array.Empty<AudioDevice>(); }
    }

    private static void Check(int rc, string operation)
    {
        // Ok is zero, and any other return code throws with the operation name attached.
        if (rc != NativeMethods.Ok) throw new SipEngineException(rc, operation);
    }

    /// <summary>
    /// The native event channel. Must not throw into unmanaged code, and
    /// must free the string the native side handed us.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void EventCallback(byte* json)
    {
        string? text;
        try
        {
            // The text is copied first, and the finally frees the native string for every event,
            // including ones dropped below.
            text = Utf8Buffer.Read(json);
        }
        finally
        {
            NativeMethods.FreeString(json);
        }

        // The field is read once into a local, so a concurrent Shutdown that clears it cannot
        // change the instance between the null check and its use.
        var engine = s_current;
        if (text is null || engine is null) return;

        try
        {
            // The lambda captures this engine and text, so delivery reaches this instance even if
            // the static field changes before the dispatcher runs it.
            engine._dispatch(() => engine.Deliver(text));
        }
        catch
        {
            // Dispatcher torn down mid-shutdown — drop the event.
        }
    }

    private void Deliver(string json)
    {
        // The raw log sees every delivered event, including ones that fail to parse or arrive
        // after shutdown.
        _rawLog?.Invoke(json);
        var ev = SipEvent.Parse(json);
        // A null parse result is dropped, and events are raised only while running.
        if (ev is not null && IsRunning) OnEvent?.Invoke(ev);
    }
}

/// <summary>UTF-8 marshalling with leak-proof cleanup.</summary>
internal sealed class Utf8Buffer : IDisposable
{
    /// <summary>
    /// Each entry stores the length including the terminator, so Dispose can wipe the whole block.
    /// </summary>
    private readonly List<(IntPtr Ptr, int Len)> _blocks = new();

    /// <summary>Copy <paramref name="value"/> into unmanaged memory.</summary>
    public unsafe byte* Add(string? value)
    {
        // A null string maps to a null pointer, and nothing is recorded for it.
        if (value is null) return null;
        var bytes = Encoding.UTF8.GetByteCount(value);
        // One extra byte holds the NUL terminator that C expects; for example, "abc" takes 3 bytes
        // plus 1.
        var ptr = Marshal.AllocHGlobal(bytes + 1);
        var span = new Span<byte>((void*)ptr, bytes + 1);
        Encoding.UTF8.GetBytes(value, span);
        span[bytes] = 0;
        _blocks.Add((ptr, bytes + 1));
        return (byte*)ptr;
    }

    /// <summary>
    /// Scrub and free every string. SIP URIs and passwords sat here.
    /// </summary>
    public unsafe void Dispose()
    {
        foreach (var (ptr, len) in _blocks)
        {
            // Zeroing before freeing keeps credentials and URIs out of released memory.
            new Span<byte>((void*)ptr, len).Clear();
            Marshal.FreeHGlobal(ptr);
        }
        // Clearing the list turns a second Dispose into a no-op instead of freeing the blocks
        // twice.
        _blocks.Clear();
    }

    /// <summary>
    /// Copies the bytes up to the first NUL into a managed string without freeing the native
    /// memory, so whoever owns the pointer must free it.
    /// </summary>
    public static unsafe string? Read(byte* s) => s == null ? null : Marshal.PtrToStringUTF8((IntPtr)s);
}
