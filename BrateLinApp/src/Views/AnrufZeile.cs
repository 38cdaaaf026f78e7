/*
 * Turns one call-log entry into fixed display values for a list row: name, subtitle, time and day
 * labels, brushes, a glyph and callback visibility. All values are computed once in the
 * constructor against a supplied current time, so rows built with the same time agree on what
 * counts as today or yesterday.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

using BrateLin.Kontakte;
using BrateLin.Telefonie;

namespace BrateLin.App.Views;

/// <summary>Eine Zeile der Liste im Anrufe-Tab.</summary>
public sealed class AnrufZeile
{
    internal AnrufZeile(Anruflisteneintrag eintrag, bool rueckrufMoeglich, DateTimeOffset jetzt)
    {
        Eintrag = eintrag;
        Name = eintrag.Anzeigename;

        // The subtitle always starts with the kind text. The number is added only when the entry
        // carries a name, and the duration only when it is above zero, giving e.g. kind  ·  number
        // ·  duration.
        var teile = new List<string> { eintrag.ArtText };
        if (eintrag.Name is not null)
        {
            // If canonical formatting yields null or an empty string, the raw number is shown
            // instead.
            var f = Rufnummer.Anzeige(Rufnummer.Kanonisch(eintrag.Nummer, Rufnummer.StandardLand));
            teile.Add(f is { Length: > 0 } ? f : eintrag.Nummer);
        }
        if (eintrag.Dauer > 0)
        {
            teile.Add(Anruflisteneintrag.DauerText(eintrag.Dauer));
        }
        Untertitel = string.Join("  ·  ", teile);

        Zeit = ZeitText(eintrag.Zeitpunkt, jetzt);
        Uhrzeit = eintrag.Zeitpunkt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        Tag = TagText(eintrag.Zeitpunkt, jetzt);
        RueckrufSichtbar = rueckrufMoeglich ? Visibility.Visible : Visibility.Collapsed;

        // Verpasste Anrufe sind rot — im System-Theme also in jeder Richtung als solche erkennbar.
        var rot = (Brush)Application.Current.Resources["EvviniaRedBrush"];
        var sekundaer = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        var primaer = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        // Missedness, not the kind, decides the colours: a missed entry gets red for both name and
        // glyph, and any other entry gets primary text with a secondary glyph.
        NamePinsel = eintrag.IstVerpasst ? rot : primaer;
        GlyphPinsel = eintrag.IstVerpasst ? rot : sekundaer;

        Glyph = eintrag.Art switch
        {
            AnrufArt.Eingehend    => "\uE8AD",
            AnrufArt.Verpasst     => "\uE8AD",
            AnrufArt.Ausgehend    => "\uE8AB",
            AnrufArt.Abgewiesen   => "\uE7BA",
            _                     => "\uE717", // Telefon
        };
    }

    internal Anruflisteneintrag Eintrag { get; }

    public string Name { get; }
    public string Untertitel { get; }
    public string Zeit { get; }
    public string Uhrzeit { get; }
    public string Tag { get; }
    public string Glyph { get; }
    public Brush NamePinsel { get; }
    public Brush GlyphPinsel { get; }
    public Visibility RueckrufSichtbar { get; }

    /// <summary>"Zurückrufen" am Eintrag.</summary>
    public string Nummer => Eintrag.Nummer;

    public string Id => Eintrag.Id.ToString();

    /// <summary>
    /// Both instants are compared as local calendar days. Today gives the short time, the previous
    /// day gives Gestern, and anything older gives day and abbreviated month without year, so a
    /// call at 23:50 still reads Gestern at 00:05 the next day.
    /// </summary>
    internal static string ZeitText(DateTimeOffset zeitpunkt, DateTimeOffset jetzt)
    {
        var p = zeitpunkt.ToLocalTime();
        var heute = jetzt.ToLocalTime().Date;
        if (p.Date == heute)
        {
            return p.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        }
        return p.Date == heute.AddDays(-1)
            ? "Gestern"
            : p.ToString("d. MMM", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Uses the same local day comparison as ZeitText, but returns Heute for today and a full
    /// weekday date with year for older days.
    /// </summary>
    internal static string TagText(DateTimeOffset zeitpunkt, DateTimeOffset jetzt)
    {
        var tag = zeitpunkt.ToLocalTime().Date;
        var heute = jetzt.ToLocalTime().Date;
        if (tag == heute)
        {
            return "Heute";
        }
        return tag == heute.AddDays(-1)
            ? "Gestern"
            : tag.ToString("dddd, d. MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }
}
