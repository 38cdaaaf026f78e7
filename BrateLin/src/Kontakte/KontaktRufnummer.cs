/*
 * One phone number of a contact as the contacts table delivers it, with its label and whether it is
 * the primary one; Kanonisch is the form that search and caller-name resolution compare.
 */
namespace BrateLin.Kontakte;

/// <summary>Eine Rufnummer eines Kontakts, mit ihrer kanonischen Form fuer Suche und Aufloesung.</summary>
public sealed record KontaktRufnummer
{
    public string Nummer { get; init; } = "";
    public string Label { get; init; } = "";
    public bool Primaer { get; init; }

    public string? Kanonisch => Rufnummer.Kanonisch(Nummer);
}
