/*
 * Builds display rows for a contact's phone numbers, choosing a label and a display text with
 * fallbacks, and a group of contact entries under one letter that is itself a list.
 */
using BrateLin.Kontakte;

namespace BrateLin.App.Views;

/// <summary>
/// Eine Rufnummer einer Person in der Detailansicht: Anzeige mit Einheitsform
/// <c>+</c> und Beschriftung, Wählbarkeit des Einheitsform-Vertrags angezeigt.
/// </summary>
public sealed class RufnummerZeile
{
    public string Nummer { get; }
    public string Label { get; }
    /// <summary>Die Einheitsform des Vertrags, nicht das Rohfeld — einheitliche
    /// Schreibweise in den Anzeigen; fehlt sie, das Rohfeld.</summary>
    public string Anzeige { get; }
    /// <summary>Ob die Nummer wählbar ist.</summary>
    public bool Waehlbar { get; }

    internal RufnummerZeile(BrateLin.Kontakte.KontaktRufnummer rufnummer, bool waehlbar)
    {
        Nummer = rufnummer.Nummer;
        // An empty label falls back to "Hauptnummer" for the primary number, otherwise to
        // "Telefon".
        Label = rufnummer.Label.Length > 0
            ? rufnummer.Label
            : rufnummer.Primaer ? "Hauptnummer" : "Telefon";
        var einheit = BrateLin.Kontakte.Rufnummer.Anzeige(rufnummer.Kanonisch);
        // An empty formatted result falls back to the raw number.
        Anzeige = einheit.Length > 0 ? einheit : rufnummer.Nummer;
        // Dialability is decided by the caller, not from the number.
        Waehlbar = waehlbar;
    }
}

/// <summary>
/// Eine Gruppe von Kontakteinträgen unter einem Buchstaben, die Einträge als Liste.
/// </summary>
public sealed class KontaktGruppe : System.Collections.Generic.List<KontaktEintrag>
{
    public string Buchstabe { get; }
    /// <summary>
    /// The list constructor copies the entries, so later changes to the source sequence don't reach
    /// the group.
    /// </summary>
    internal KontaktGruppe(string buchstabe,
                           System.Collections.Generic.IEnumerable<KontaktEintrag> eintraege)
        : base(eintraege)
        => Buchstabe = buchstabe;
}
