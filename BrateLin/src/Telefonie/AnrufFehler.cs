/*
 * Maps telephony status codes to short German messages. Known codes get fixed texts and other 5xx
 * codes a general one. Other codes from 400 get a text with the code and the trimmed reason, while
 * codes below 400 and 487 give null.
 */
namespace BrateLin.Telefonie;

/// Übersetzt Statuscodes der Telefonie in Meldungen für den Nutzer.
public static class AnrufFehler
{
    /// Was der Nutzer bei einem Statuscode ab 400 zurückgemeldet bekommt.
    /// <c>null</c> unterhalb von 400 und für 487.
    public static string? Text(int status, string reason)
    {
        // Arms are checked in order, so 486 gives "Besetzt", 503 falls to the 5xx text, and 606 or
        // 499 with reason " X " gives "Verbindung fehlgeschlagen (499 X)".
        var worded = status switch
        {
            486 or 600 => "Besetzt",
            603 => "Anruf abgelehnt",
            404 or 410 or 604 => "Rufnummer nicht vergeben",
            484 => "Rufnummer ungültig",
            480 => "Nicht erreichbar oder keine Annahme",
            408 => "Keine Antwort",
            403 => "Anruf nicht erlaubt",
            401 or 407 => "Anmeldung am Telefonieserver fehlgeschlagen",
            >= 500 and <= 599 => "Verbindung vorübergehend nicht möglich",
            >= 400 => string.IsNullOrWhiteSpace(reason)
                ? "Verbindung fehlgeschlagen (" + status + ")"
                : "Verbindung fehlgeschlagen (" + status + " " + reason.Trim() + ")",
            _ => null,
        };

        // 487 is mapped to null after the switch, overriding the generic text its >= 400 arm would
        // give.
        return status == 487 ? null : worded;
    }
}
