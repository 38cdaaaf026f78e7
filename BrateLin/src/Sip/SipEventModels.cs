/*
 * Records describing events reported by the SIP calling engine, each deriving from SipEvent and
 * filled from JSON by System.Text.Json. Most string properties default to empty text, so a payload
 * that leaves them out still yields non-null values. Only CallStateEvent.State uses a custom
 * converter, which maps upper-case state names to CallState members.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateLin.Sip;

/// <summary>
/// Registration outcome for one account, identified by AccId.
/// </summary>
public sealed record RegStateEvent : SipEvent
{
    public int AccId { get; init; }
    public bool Active { get; init; }
    public int StatusCode { get; init; }
    public string Reason { get; init; } = "";
    public string Uri { get; init; } = "";
}

public sealed record IncomingCallEvent : SipEvent
{
    public int CallId { get; init; }
    public int AccId { get; init; }
    public string RemoteUri { get; init; } = "";
    public string RemoteContact { get; init; } = "";
    public string CallIdHeader { get; init; }
    public string Ringtone { get; init; }
}

/// <summary>
/// Serializes <see cref="CallState"/> as the UPPERCASE wire names evvinia_sip emits.
/// </summary>
internal sealed class CallStateConverter : JsonConverter<CallState>
{
    /// <summary>
    /// Matching is exact and case-sensitive; any other string, such as "confirmed", becomes
    /// CallState.Unknown instead of raising an error.
    /// </summary>
    public override CallState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString() switch
        {
            "NULL"         => CallState.Null,
            "CALLING"      => CallState.Calling,
            "INCOMING"     => CallState.Incoming,
            "EARLY"        => CallState.Early,
            "CONNECTING"   => CallState.Connecting,
            "CONFIRMED"    => CallState.Confirmed,
            "DISCONNECTED" => CallState.Disconnected,
            _              => CallState.Unknown,
        };

    /// <summary>
    /// The member name is upper-cased, so Confirmed is written as "CONFIRMED" and Read turns it
    /// back into Confirmed; Unknown is written as "UNKNOWN", which Read maps back to Unknown only
    /// through its fallback arm.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, CallState value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString().ToUpperInvariant());
}

public sealed record CallStateEvent : SipEvent
{
    public int CallId { get; init; }
    public int AccId { get; init; }
    [JsonConverter(typeof(CallStateConverter))]
    public CallState State { get; init; }
    public int LastStatus { get; init; }
    public string LastReason { get; init; } = "";
    public string RemoteUri { get; init; } = "";
    public bool Incoming { get; init; }
    public int ConnectDurationMs { get; init; }
}

public sealed record CallMediaStateEvent : SipEvent
{
    public int CallId { get; init; }
    public bool AudioActive { get; init; }
    public bool LocalHold { get; init; }
    public bool RemoteHold { get; init; }
}

public sealed record TransferStatusEvent : SipEvent
{
    public int CallId { get; init; }
    public int StatusCode { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>
    /// The JSON key is "final", whatever naming policy the options would apply to IsFinal.
    /// </summary>
    [JsonPropertyName("final")]
    public bool IsFinal { get; init; }
}

public sealed record TransferRequestEvent : SipEvent
{
    public int CallId { get; init; }
    public string DstUri { get; init; } = "";
}

public sealed record DtmfEvent : SipEvent
{
    public int CallId { get; init; }
    /// <summary>
    /// The digit is kept as text and stays empty if the payload omits it.
    /// </summary>
    public string Digit { get; init; } = "";
}

public sealed record EngineStateEvent : SipEvent
{
    public string State { get; init; } = "";
}

/// <summary>
/// A log line of the engine; lower levels are more severe.
/// </summary>
public sealed record LogEvent : SipEvent
{
    public int Level { get; init; }
    public string Msg { get; init; } = "";
}

public sealed record ErrorEvent : SipEvent
{
    public string Title { get; init; } = "";
    public int Status { get; init; }
    public string Reason { get; init; } = "";
}

public sealed record IpChangeEvent : SipEvent
{
    public bool Done { get; init; }
    public int Status { get; init; }
}
