/*
 * A dial job this device has won: the number to dial and what the views show of it. From takes the
 * job data of a claim reply or a table row and gives null where the id or the number is unusable.
 */
namespace BrateLin.Waehlauftrag;

public sealed record Waehlauftrag
{
    public required Guid Id { get; init; }
    public required string ZielNummer { get; init; }
    public string? Anzeigename { get; init; }
    public string? Quelle { get; init; }
    public DateTimeOffset? LaeuftAbAm { get; init; }

    public string DisplayName => string.IsNullOrWhiteSpace(Anzeigename) ? ZielNummer : Anzeigename;

    /// <summary>Die Form, in der die Kennung an den Server und in den SIP-Header geht.</summary>
    public static string IdText(Guid id) => id.ToString("D");

    /// <summary>
    /// The number as entered where it is dialable, else the canonical one, without separators; only
    /// digits, '+', '*' and '#' are dialable.
    /// </summary>
    public static Waehlauftrag? From(WaehlauftragClaimAntwort.AuftragDaten d)
    {
        static bool Waehlbar(string n) => n.Length > 0 && n.All(c => char.IsAsciiDigit(c) || c is '+' or '*' or '#');
        if (!Guid.TryParse(d.Id, out var id)) return null;
        var nummer = Telefonie.Softphone.NormalizeNumber(d.ZielNummer);
        if (!Waehlbar(nummer)) nummer = Telefonie.Softphone.NormalizeNumber(d.ZielNummerKanonisch ?? "");
        if (!Waehlbar(nummer)) return null;
        return new Waehlauftrag
        {
            Id = id,
            ZielNummer = nummer,
            Anzeigename = string.IsNullOrWhiteSpace(d.Anzeigename) ? null : d.Anzeigename.Trim(),
            Quelle = d.Kontext?.Quelle,
            LaeuftAbAm = d.LaeuftAbAm,
        };
    }
}

/// <summary>Ein Waehlauftrag auf der Waehlseite: automatisch gestartet oder zum Anrufen angeboten.</summary>
public sealed record WaehlauftragVorbelegung(Waehlauftrag Auftrag, bool Automatisch, string Hinweis);
