/*
 * One call as the Softphone keeps it: replaced whole on every change, with the names and the
 * German state text the views show.
 */
using System.Text.RegularExpressions;

namespace BrateLin.Sip;

public sealed partial record ActiveCall
{
    public int Id { get; init; }
    public string RemoteUri { get; init; } = "";
    public CallState State { get; init; }
    public bool Incoming { get; init; }
    public string? KontaktName { get; init; }
    public DateTimeOffset? ConnectedAt { get; init; }
    public bool EndedByUser { get; init; }
    public bool OnHold { get; init; }
    public bool RemoteHold { get; init; }
    public bool Muted { get; init; }
    public bool Transferring { get; init; }

    /// <summary>
    /// The user part of the URI, so "\"Anna\" &lt;sip:21@host&gt;" gives "21"; without one the URI
    /// itself.
    /// </summary>
    public string Handle => UserPart().Match(RemoteUri) is { Success: true } m ? m.Groups[1].Value : RemoteUri;

    public string DisplayName => string.IsNullOrWhiteSpace(KontaktName) ? Handle : KontaktName;

    public bool IsConnected => State == CallState.Confirmed;

    public bool IsRingingIncoming => Incoming && State is CallState.Incoming or CallState.Early;

    public string StateText =>
        Transferring ? "Wird weitergeleitet"
        : OnHold ? "Gehalten"
        : RemoteHold ? "Von der Gegenseite gehalten"
        : State switch
        {
            CallState.Calling => "Waehlt",
            CallState.Incoming => "Eingehender Anruf",
            CallState.Early => "Klingelt",
            CallState.Connecting => "Verbindet",
            CallState.Confirmed => "Verbunden",
            CallState.Disconnected => "Beendet",
            _ => "",
        };

    [GeneratedRegex(@"sips?:([^@;>]+)@", RegexOptions.IgnoreCase)]
    private static partial Regex UserPart();
}
