/*
 * Represents the caller-ID choice for outgoing calls: the default, one specific customer number,
 * or withheld. Each choice maps to a value for the X-Evvinia-CLI header, with no header at all for
 * the default, and to a display title. Optionen builds the choices a provisioning status offers,
 * and Erlaubt checks a given choice against such a status; without a status only Standard is
 * allowed.
 */
using AusgehendeRufnummern = BrateLin.TelefonKi.SoftphoneProvisioning.AusgehendeRufnummern;

namespace BrateLin.Telefonie;

/// <summary>Was beim Anruf nach aussen als Rufnummer gemeldet wird.</summary>
public sealed record AusgehendeRufnummer
{
    /// <summary>SIP-Header, der die Wahl der ausgehenden Rufnummer trägt.</summary>
    public const string SipHeader = "X-Evvinia-CLI";

    /// <summary>Der Header-Wert für „nicht anzeigen".</summary>
    public const string AnonymWert = "anonym";

    /// <summary>Keine Wahl — es gilt die Vorgabe.</summary>
    public static readonly AusgehendeRufnummer Standard = new() { Art = AusgehendeRufnummerArt.Standard };

    /// <summary>Die Nummer wird unterdrückt.</summary>
    public static readonly AusgehendeRufnummer Anonym = new() { Art = AusgehendeRufnummerArt.Anonym };

    /// <summary>
    /// Art decides which other properties matter: PhoneNumberId and Rufnummer are read only for the
    /// Rufnummer kind, and a Rufnummer choice without a PhoneNumberId produces no header line.
    /// </summary>
    public required AusgehendeRufnummerArt Art { get; init; }

    /// <summary>Die Kennung der Rufnummer, wie sie im Header gesendet wird.</summary>
    public string? PhoneNumberId { get; init; }

    /// <summary>Die Rufnummer zur Anzeige.</summary>
    public string? Rufnummer { get; init; }

    /// <summary>Eine bestimmte Rufnummer des Kunden.</summary>
    public static AusgehendeRufnummer Nummer(string phoneNumberId, string? rufnummer) => new()
    {
        Art = AusgehendeRufnummerArt.Rufnummer,
        PhoneNumberId = phoneNumberId,
        Rufnummer = rufnummer,
    };

    /// <summary>Der SIP-Header-Wert; <c>null</c> = Standard.</summary>
    public string? HeaderWert => Art switch
    {
        AusgehendeRufnummerArt.Rufnummer => PhoneNumberId,
        AusgehendeRufnummerArt.Anonym => AnonymWert,
        _ => null,
    };

    /// <summary>Ganze Headerzeile. <c>null</c> = nicht senden.</summary>
    public string? SipHeaderZeile => HeaderWert is { } wert ? $"{SipHeader}: {wert}" : null;

    /// <summary>
    /// A specific number whose Rufnummer is unknown gets an empty title.
    /// </summary>
    public string Titel => Art switch
    {
        AusgehendeRufnummerArt.Rufnummer => Rufnummer ?? "",
        AusgehendeRufnummerArt.Anonym => "Anonym (Rufnummer unterdruecken)",
        _ => "Standard",
    };

    /// <summary>
    /// Der Titel der Standardoption, mit der designierten Rufnummer, soweit bekannt.
    /// </summary>
    public static string StandardTitel(AusgehendeRufnummern? status)
    {
        var designiert = status?.StandardEintrag?.Rufnummer;

        // With location-based selection, the designated number is shown as the fallback, for
        // example "Automatisch nach Standort (sonst X)"; otherwise the title reads "Standard (X)".
        // Either title drops the bracket when no default entry or number is known.
        if (status?.NachStandort == true)
        {
            return designiert is null
                ? "Automatisch nach Standort"
                : $"Automatisch nach Standort (sonst {designiert})";
        }

        return designiert is null ? "Standard" : $"Standard ({designiert})";
    }

    /// <summary>Ist diese Wahl laut Status erlaubt?</summary>
    public bool Erlaubt(AusgehendeRufnummern? status) => Art switch
    {
        AusgehendeRufnummerArt.Standard => true,
        AusgehendeRufnummerArt.Anonym => status?.ClirErlaubt == true,
        _ => status?.Auswahl.Any(e => e.PhoneNumberId == PhoneNumberId) == true,
    };

    /// <summary>Die wählbaren Optionen: erst der Standard, dann die Nummern.</summary>
    public static IReadOnlyList<AusgehendeRufnummer> Optionen(AusgehendeRufnummern? status)
    {
        List<AusgehendeRufnummer> optionen = [Standard];

        // Without a status, the list holds only the Standard option.
        if (status is not null)
        {
            foreach (var eintrag in status.Auswahl)
            {
                // The default entry is skipped because the leading Standard option already stands
                // for it.
                if (!eintrag.Standard)
                {
                    optionen.Add(Nummer(eintrag.PhoneNumberId, eintrag.Rufnummer));
                }
            }

            // Anonym comes last, and only when the status permits withholding the number.
            if (status.ClirErlaubt)
            {
                optionen.Add(Anonym);
            }
        }

        return optionen;
    }
}
