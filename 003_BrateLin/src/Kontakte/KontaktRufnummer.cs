namespace BrateLin.Kontakte;

/// <summary>Eine Rufnummer eines Kontakts, mit ihrer kanonischen Form fuer Suche und Aufloesung.</summary>
public sealed record KontaktRufnummer
{
    public string Nummer { get; init; } = "";
    public string Label { get; init; } = "";
    public bool Primaer { get; init; }

    public string? Kanonisch => Rufnummer.Kanonisch(Nummer);
}
