/*
 * Declares the native library's C entry points as source-generated imports, plus the two structs
 * passed by pointer. Most int returns use Ok (zero) for success. Account add and call make instead
 * return a new id or a negative error, and SipEngine checks both kinds. Strings returned as byte*
 * come from the native side; event text and the device list are released through FreeString.
 * Struct fields are read by pointer without marshalling, so they must match the C declaration in
 * order and width.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrateLin.Interop;

/// <summary>
/// P/Invoke over the C ABI of the native <c>evvinia_sip</c> library.
/// Source-generated imports throughout; fixed-layout structs go by
/// pointer, strings go in as UTF-8 <c>const char*</c>.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// The runtime's native library loader resolves this name for every import below.
    /// </summary>
    public const string Library = "evvinia_sip";
    public const int Ok = 0;

    [LibraryImport(Library, EntryPoint = "tsip_version")]
    public static unsafe partial byte* Version();

    [LibraryImport(Library, EntryPoint = "tsip_init")]
    public static unsafe partial int Init(Config* cfg, delegate* unmanaged[Cdecl]<byte*, void> cb);

    [LibraryImport(Library, EntryPoint = "tsip_shutdown")]
    public static partial int Shutdown();

    // === Accounts ===

    [LibraryImport(Library, EntryPoint = "tsip_account_add")]
    public static unsafe partial int AccountAdd(AccountConfig* cfg);

    [LibraryImport(Library, EntryPoint = "tsip_account_remove")]
    public static partial int AccountRemove(int accId);

    [LibraryImport(Library, EntryPoint = "tsip_account_set_registration")]
    public static partial int AccountSetRegistration(int accId, int renew);

    // === Process ===

    [LibraryImport(Library, EntryPoint = "tsip_suspend")]
    public static partial int Suspend(int suspend);

    [LibraryImport(Library, EntryPoint = "tsip_is_suspended")]
    public static partial int IsSuspended();

    [LibraryImport(Library, EntryPoint = "tsip_handle_ip_change")]
    public static partial int HandleIpChange();

    // === Calls ===

    [LibraryImport(Library, EntryPoint = "tsip_call_make_ex", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int CallMakeEx(int accId, string destUri, string? extraHeaders);

    [LibraryImport(Library, EntryPoint = "tsip_call_answer")]
    public static partial int CallAnswer(int callId, int statusCode);

    [LibraryImport(Library, EntryPoint = "tsip_call_hangup")]
    public static partial int CallHangup(int callId, int statusCode);

    [LibraryImport(Library, EntryPoint = "tsip_call_hold")]
    public static partial int CallHold(int callId);

    [LibraryImport(Library, EntryPoint = "tsip_call_unhold")]
    public static partial int CallUnhold(int callId);

    [LibraryImport(Library, EntryPoint = "tsip_call_send_dtmf", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int CallSendDtmf(int callId, string digits);

    [LibraryImport(Library, EntryPoint = "tsip_call_transfer", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int CallTransfer(int callId, string destUri);

    [LibraryImport(Library, EntryPoint = "tsip_call_transfer_attended")]
    public static partial int CallTransferAttended(int callId, int destCallId);

    [LibraryImport(Library, EntryPoint = "tsip_call_set_mute")]
    public static partial int CallSetMute(int callId, int muted);

    // === Audio devices ===

    [LibraryImport(Library, EntryPoint = "tsip_audio_devices_json")]
    public static unsafe partial byte* AudioDevicesJson();

    [LibraryImport(Library, EntryPoint = "tsip_audio_set_devices")]
    public static partial int AudioSetDevices(int captureId, int playbackId);

    [LibraryImport(Library, EntryPoint = "tsip_audio_set_active")]
    public static partial int AudioSetActive(int active);

    [LibraryImport(Library, EntryPoint = "tsip_audio_is_active")]
    public static partial int AudioIsActive();

    // === Memory ===

    [LibraryImport(Library, EntryPoint = "tsip_free_string")]
    public static unsafe partial void FreeString(byte* s);

    /// <summary>
    /// The wire struct for <c>tsip_account_config</c>. Layout must track the
    /// C struct field-for-field; strings are <c>const char*</c> (UTF-8).
    /// </summary>
    public struct AccountConfig
    {
        public unsafe byte* IdUri;
        public unsafe byte* RegistrarUri;
        public unsafe byte* ProxyUri;
        public unsafe byte* AuthRealm;
        public unsafe byte* AuthUser;
        public unsafe byte* AuthPassword;
        /// <summary>
        /// Holds the integer value of the managed enum cast in AddAccount, so those enum values
        /// must line up with the C enum.
        /// </summary>
        public int Transport;           // tsip_transport
        public int Srtp;                // tsip_srtp
        public int RegTimeoutS;
        /// <summary>
        /// Placed after the integer fields to mirror the C struct, since moving it would shift
        /// every offset.
        /// </summary>
        public unsafe byte* ContactUriParams;
    }

    /// <summary>The wire struct for <c>tsip_config</c>.</summary>
    public struct Config
    {
        /// <summary>
        /// UserAgent and StunServer follow the same UTF-8 pointer rule as the strings in
        /// AccountConfig.
        /// </summary>
        public unsafe byte* UserAgent;
        public int LogLevel;
        public int SipPort;
        public unsafe byte* StunServer;
        /// <summary>
        /// Kept as an int, so the field is a fixed four bytes wide and the engine's 1 or 0
        /// convention applies.
        /// </summary>
        public int EnableIce;
        public int EcTailMs;
    }
}
