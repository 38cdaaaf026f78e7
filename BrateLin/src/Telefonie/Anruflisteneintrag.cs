/*
 * Describes one immutable call-history record and turns its raw fields into display text: the name
 * to show, the call-type label and a formatted duration.
 */
namespace BrateLin.Telefonie;

/// <summary>Ein Eintrag der Anrufliste.</summary>
public sealed record Anruflisteneintrag
{
    public required Guid Id { get; init; }

    public required AnrufArt Art { get; init; }

    /// <summary>Die Nummer der Gegenstelle, wie sie ankam.</summary>
    public required string Nummer { get; init; }

    /// <summary>Der Name der Gegenstelle, falls bekannt.</summary>
    public string? Name { get; init; }

    public required DateTimeOffset Zeitpunkt { get; init; }

    /// <summary>Sekunden. 0, wenn der Anruf nie zustande kam.</summary>
    public int Dauer { get; init; }

    /// <summary>
    /// Was angezeigt wird: der Name, sonst die kanonische Nummer in Anzeigeform,
    /// sonst die Nummer, wie sie ankam.
    /// </summary>
    public string Anzeigename =>
        !string.IsNullOrWhiteSpace(Name)
            ? Name
            : Kontakte.Rufnummer.Anzeige(Kontakte.Rufnummer.Kanonisch(Nummer)) is { Length: > 0 } anzeige
                ? anzeige
                : Nummer;

    public bool IstVerpasst => Art == AnrufArt.Verpasst;

    /// <summary>
    /// Any AnrufArt value without a case here yields an empty label.
    /// </summary>
    public string ArtText => Art switch
    {
        AnrufArt.Eingehend => "Eingehend",
        AnrufArt.Ausgehend => "Ausgehend",
        AnrufArt.Verpasst => "Verpasst",
        AnrufArt.Abgewiesen => "Abgewiesen",
        _ => "",
    };

    public static string DauerText(int sekunden)
    {
        var minuten = sekunden / 60;
        var rest = sekunden % 60;
        // Whole minutes and the remaining seconds are shown, and under a minute only seconds
        // appear; for example, 125 gives "2 min 5 s" and 59 gives "59 s".
        return minuten > 0 ? $"{minuten} min {rest} s" : $"{rest} s";
    }
}
