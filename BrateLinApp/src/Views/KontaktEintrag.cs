/*
 * Converts a Kontakt into ready-to-bind values for one row of the contact list, all worked out
 * once in the constructor.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using BrateLin.Kontakte;

namespace BrateLin.App.Views;

/// <summary>Ein Eintrag im Kontaktverzeichnis, bereits fuer die Anzeige aufbereitet.</summary>
public sealed class KontaktEintrag
{
    internal KontaktEintrag(Kontakt kontakt)
    {
        Kontakt = kontakt;
        Name = kontakt.Anzeigename;
        var formatiert = kontakt.Hauptrufnummer is null
            ? ""
            : Rufnummer.Anzeige(kontakt.Hauptrufnummer.Kanonisch);
        // Second line priority: subtitle, then the formatted main number, then its raw Nummer,
        // then "keine Rufnummer"; with no subtitle and a formatted number of "", the raw number is
        // shown.
        Zweitzeile = kontakt.Untertitel ?? (formatiert.Length > 0 ? formatiert : kontakt.Hauptrufnummer?.Nummer ?? "keine Rufnummer");
        Initialen = Avatare.Initialen(Name);
        // The avatar colour comes from the display name, the same source used for the initials.
        AvatarPinsel = Avatare.Verlauf(Avatare.Farbe(Name));
        SpamSichtbar = kontakt.Spam ? Visibility.Visible : Visibility.Collapsed;
    }

    internal Kontakt Kontakt { get; }
    public string Name { get; }
    public string Zweitzeile { get; }
    public string Initialen { get; }
    public Microsoft.UI.Xaml.Media.Brush AvatarPinsel { get; }
    public Visibility SpamSichtbar { get; }
}
