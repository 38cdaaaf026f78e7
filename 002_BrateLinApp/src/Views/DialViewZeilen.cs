/*
 * Prepares call list entries for display: AnrufZeile turns one Anruflisteneintrag into
 * ready-to-bind strings, brushes and visibility, and AnrufGruppe holds the rows that share one day
 * label. The label in Tag is the key AnrufeView groups by, so rows with equal labels land in one
 * AnrufGruppe.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using BrateLin.Telefonie;

namespace BrateLin.App.Views;

/// <summary>
/// Eine Zeile der Anrufliste, vorbereitet fuer die Darstellung. <see cref="Nummer" /> dient als
/// Ziel fuer Rueckruf, Kopieren und „Als Rueckrufnummer uebernehmen".
/// </summary>
internal sealed class AnrufZeile
{
    public AnrufZeile(Anruflisteneintrag eintrag, bool waehlbar, DateTimeOffset jetzt)
    {
        Id = eintrag.Id.ToString();
        Nummer = eintrag.Zeit;
        // Local time formatted with German culture, for example 14:05.
        Uhrzeit = eintrag.Zeitpunkt.LocalDateTime.ToString("HH:mm", CultureInfo.GetCultureInfo("de-DE"));
        // Fixed when the row is built; AnrufeView rebuilds all rows whenever dialability changes.
        RueckrufSichtbar = waehlbar ? Visibility.Visible : Visibility.Collapsed;

        // Wer verpasst oder fehlgeschlagen ist, soll das sehen, bevor er die Zeitangabe liest.
        bool fehler = eintrag.Typ is "verpasst" or "fehlgeschlagen";
        Glyph = eintrag.Typ switch
        {
            "verpasst" => "\uE781",
            "fehlgeschlagen" => "\uE814",
            "ausgehend" => "\uE896",
            _ => "\uE780"
        };
        // Brushes are looked up in the application resources at construction time, so these keys
        // must exist there.
        GlyphPinsel = fehler
            ? (Brush)global::Microsoft.UI.Xaml.Application.Current.Resources["BrandBushfire"]
            : (Brush)global::Microsoft.UI.Xaml.Application.Current.Resources["FgFaint"];
        NamePinsel = fehler
            ? (Brush)global::Microsoft.UI.Xaml.Application.Current.Resources["BrandBushfire"]
            : (Brush)global::Microsoft.UI.Xaml.Application.Current.Resources["FgDefault"];

        // With a name, the subtitle puts the type before the duration; without one, the formatted
        // number serves as the name.
        Name = eintrag.Name != string.Empty ? eintrag.Name : Formatierung.Nummer(eintrag.Zeit);
        Untertitel = eintrag.Name != string.Empty
            ? string.Join(" · ", eintrag.Typ, Formatierung.Dauer(eintrag.Dauer))
            : Formatierung.Dauer(eintrag.Dauer);
        Tag = GruppeFuer(eintrag.Zeitpunkt, jetzt);
    }

    public string Uhrzeit { get; }

    public Visibility RueckrufSichtbar { get; }

    public string Nummer { get; }

    public string Id { get; }

    public string Name { get; }

    public Brush NamePinsel { get; }

    public string Untertitel { get; }

    public string Glyph { get; }

    public Brush GlyphPinsel { get; }

    public string Tag { get; }

    private static string GruppeFuer(DateTimeOffset zeitpunkt, DateTimeOffset jetzt)
    {
        DateOnly heute = DateOnly.FromDateTime(jetzt.LocalDateTime);
        DateOnly tag = DateOnly.FromDateTime(zeitpunkt.LocalDateTime);
        // Compares local calendar days, not elapsed hours: an entry at 23:50 read at 00:10 the
        // next day differs by one and is labelled Gestern. Any other difference, including a
        // negative one for a later timestamp, gets the full German date.
        return (heute.DayNumber - tag.DayNumber) switch
        {
            0 => "Heute",
            1 => "Gestern",
            _ => tag.ToString("dddd, d. MMMM yyyy", CultureInfo.GetCultureInfo("de-DE"))
        };
    }
}

/// <summary>Ein Tag der Anrufliste.</summary>
internal sealed class AnrufGruppe
{
    public AnrufGruppe(string tag, List<AnrufZeile> zeilen)
    {
        Tag = tag;
        Zeilen = zeilen;
    }

    public string Tag { get; }

    public IReadOnlyList<AnrufZeile> Zeilen { get; }
}
