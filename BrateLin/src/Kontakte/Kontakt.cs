/*
 * Every derived value starts from the name fields, and Anzeigename sits at the centre: Untertitel
 * compares the company against it, Sortierschluessel falls back to it, and Passt searches it
 * first. A change to Anzeigename's fallback order therefore also changes the subtitle, the sorting
 * and the search results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateLin.Kontakte;

/// <summary>
/// Ein Kontakt mit Namen, Firma und seinen Rufnummern. Unveränderlich.
/// </summary>
public sealed record Kontakt
{
    public required string Id { get; init; }

    public string Vorname { get; init; } = "";

    public string Nachname { get; init; } = "";

    public string Firma { get; init; } = "";

    public string Typ { get; init; } = "Externer_Teilnehmer";

    public bool Spam { get; init; }

    public IReadOnlyList<KontaktRufnummer> Rufnummern { get; init; } = Array.Empty<KontaktRufnummer>();

    /// <summary>
    /// Vorname und Nachname zusammen, ohne die Firma. Fehlen beide, tritt die
    /// Firma an die Stelle, sonst die erste Rufnummer.
    /// </summary>
    public string Anzeigename
    {
        get
        {
            // Blank parts are dropped and the rest are trimmed, so Vorname " Anna " with an empty
            // Nachname gives "Anna" and no stray space.
            var name = string.Join(' ',
                new[] { Vorname, Nachname }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            if (name.Length > 0) return name;
            if (!string.IsNullOrWhiteSpace(Firma)) return Firma.Trim();
            // The first number is returned as stored, not in canonical form.
            return Rufnummern.Count > 0 ? Rufnummern[0].Nummer : "Kontakt";
        }
    }

    /// <summary>Die Firma, wenn sie nicht selbst der Anzeigename ist.</summary>
    public string? Untertitel
    {
        get
        {
            var name = Anzeigename;
            // The comparison is ordinal. When both names are blank and Firma is "ACME",
            // Anzeigename is also "ACME", so the subtitle is null and the company is not shown
            // twice.
            if (!string.IsNullOrWhiteSpace(Firma) && !string.Equals(Firma.Trim(), name, StringComparison.Ordinal))
                return Firma.Trim();
            return null;
        }
    }

    /// <summary>
    /// The first entry flagged Primaer wins, then the first entry in the list, and null when the
    /// list is empty.
    /// </summary>
    public KontaktRufnummer? Hauptrufnummer =>
        Rufnummern.FirstOrDefault(r => r.Primaer) ?? (Rufnummern.Count > 0 ? Rufnummern[0] : null);

    /// <summary>Der Schlüssel für die alphabetische Sortierung im Katalog.</summary>
    public string Sortierschluessel
    {
        get
        {
            // The first non-blank of Nachname, Firma and Vorname leads the key. Vorname and Firma
            // follow as tie-breakers, and every part is trimmed and uppercased with the invariant
            // culture.
            var erster = new[] { Nachname, Firma, Vorname }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? Anzeigename;
            return string.Join(
                '\u0001',
                new[] { erster, Vorname, Firma }
                    .Select(s => (s ?? "").Trim().ToUpperInvariant()));
        }
    }

    public bool Passt(string suche)
    {
        if (string.IsNullOrWhiteSpace(suche)) return true;
        var teil = suche.Trim();
        if (Anzeigename.Contains(teil, StringComparison.CurrentCultureIgnoreCase)) return true;
        if (Firma?.Contains(teil, StringComparison.CurrentCultureIgnoreCase) ?? false) return true;
        // Only digits and '+' are kept, so "0171 23" becomes "017123". A search without digits
        // that missed the name and company checks returns false.
        var ziffern = new string(teil.Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
        if (ziffern.Length == 0) return false;
        var kanon = Rufnummer.Kanonisch(ziffern, Rufnummer.StandardLand);
        foreach (var r in Rufnummern)
        {
            var nummer = new string(r.Nummer.Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
            // This matches the raw digits of each stored number, before any canonical comparison.
            if (nummer.Contains(ziffern, StringComparison.Ordinal)) return true;
            if (kanon is not null && r.Kanonisch is { } nummerKanon && nummerKanon.Contains(kanon, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
