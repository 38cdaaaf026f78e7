/*
 * Describes engine-reported sound devices, with record and play ability taken from channel counts,
 * and turns failed engine calls into exceptions whose message combines operation, code, German
 * description and detail.
 */
namespace BrateLin.Engine;

/// <summary>Ein vom SIP-Kern erkanntes Audiogeraet.</summary>
public sealed record AudioDevice(int Id, string Name, string Driver, int InputCount, int OutputCount)
{
    /// <summary>
    /// A device with both input and output channels counts as both capture and playback.
    /// </summary>
    public bool IsCapture => InputCount > 0;
    public bool IsPlayback => OutputCount > 0;
}

/// <summary>Fehler einer Operation gegen den nativen SIP-Kern.
/// -100 bedeutet, dass die Kernladedatei (evvinia_sip.dll) nicht gefunden werden konnte.</summary>
public sealed class SipEngineException(int code, string operation, string detail = "")
    : Exception($"{operation} schlug fehl (Code {code}, {Describe(code)}): {detail}")
{
    public const int LibraryMissing = -100;

    public int Code { get; } = code;
    public string Operation { get; } = operation;

    /// <summary>
    /// Static so the base constructor's message can call it; unlisted codes fall through, so -7
    /// reads "pjsip-Fehler -7".
    /// </summary>
    public static string Describe(int code) => code switch
    {
        LibraryMissing => "SIP-Kern (evvinia_sip.dll) nicht gefunden",
        -1 => "Engine nicht gestartet",
        -2 => "Engine laeuft bereits",
        -3 => "Ungueltiges Argument",
        -4 => "Nicht gefunden",
        -5 => "Interner Fehler",
        _ => $"pjsip-Fehler {code}",
    };
}
