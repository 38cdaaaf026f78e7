/*
 * Records in this file hold what a provisioning service reports about a customer's softphone
 * setup: the account with its tariff limits, an extension, its registered devices, the allowed
 * outgoing numbers, and the results of registering a device or revoking access. Status groups the
 * account, extension, devices and outgoing numbers, and passes ModulAktiv and Beta straight
 * through from its Konto. Registrierung returns the extension, the device and the SipZugang
 * together. SipZugang.Settings is the only method with real logic: it turns the SIP material into
 * SipSettings tagged with the TelefonKi source. Both IstAktiv checks compare the raw status with
 * "aktiv" exactly, so "Aktiv" counts as inactive.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using BrateLin.Sip;

namespace BrateLin.TelefonKi;

/// <summary>
/// Die Datentypen der Softphone-Zugangsdaten: Konto, Nebenstellen, Geräte,
/// SIP-Material, ausgehende Rufnummern sowie die Ergebnisse von Abruf,
/// Registrierung und Widerruf.
/// </summary>
public static class SoftphoneProvisioning
{
    /// <summary>
    /// Das Konto des Kunden mit seinen Tarifangaben.
    /// </summary>
    public sealed record Konto
    {
        /// <summary>Ob das Softphone-Modul im Konto aktiv ist.</summary>
        public bool ModulAktiv { get; init; }

        /// <summary>Die Beta-Weiterleitung.</summary>
        public bool Beta { get; init; }

        /// <summary>Roher Wert des Tarifmodells.</summary>
        public string? TarifModell { get; init; }

        /// <summary>Standardwert für die Mobil-Flatrate aus dem Tarif.</summary>
        public bool MobilFlatStandard { get; init; }

        /// <summary>
        /// Höchstzahl der Nebenstellen; <see langword="null"/> heißt ohne Obergrenze.
        /// </summary>
        public int? MaxNebenstellen { get; init; }

        /// <summary>Höchstzahl der Geräte je Nebenstelle.</summary>
        public int MaxGeraeteJeNebenstelle { get; init; }
    }

    /// <summary>
    /// Eine Nebenstelle.
    /// </summary>
    public sealed record Nebenstelle
    {
        /// <summary>Die Nebenstellen-ID.</summary>
        public required string Id { get; init; }

        /// <summary>Die Nummer der Nebenstelle.</summary>
        [JsonPropertyName("nebenstelle")]
        public required string Nummer { get; init; }

        /// <summary>Der Anzeigename.</summary>
        public string? Anzeigename { get; init; }

        /// <summary>Die zugewiesene Rufnummer.</summary>
        public string? Rufnummer { get; init; }

        /// <summary>Ob die Nebenstelle mobil flat telefoniert.</summary>
        public bool MobilFlat { get; init; }

        /// <summary>Roher Statuswert.</summary>
        public string Status { get; init; } = "";

        /// <summary>Zeitpunkt der Sperrung.</summary>
        public DateTimeOffset? GesperrtAm { get; init; }

        /// <summary>Zeitpunkt der letzten Rotation der Zugangsdaten.</summary>
        public DateTimeOffset? ZugangRotiertAm { get; init; }

        /// <summary>Der SIP-Benutzer.</summary>
        public string SipBenutzer { get; init; } = "";

        /// <summary>Die SIP-Domain.</summary>
        public string SipDomain { get; init; } = "";

        /// <summary>
        /// Ob der Status genau <c>aktiv</c> ist.
        /// </summary>
        public bool IstAktiv => Status == "aktiv";

        /// <summary>
        /// Der Anzeigename, ersatzweise „Nebenstelle“ mit der Nummer.
        /// </summary>
        public string Titel
        {
            // Titel is never null, because it falls back to text built from the required Nummer.
            get
            {
                // IsNullOrEmpty treats an empty display name as missing, so "" never becomes a
                // blank title. A name made only of spaces is not empty, so it is returned as it
                // is.
                if (!string.IsNullOrEmpty(Anzeigename))
                {
                    // The display name is returned without trimming or any other change.
                    return Anzeigename;
                }

                // For example, Nummer "21" with no display name gives "Nebenstelle 21". If Nummer
                // is itself empty, the result is "Nebenstelle " with a trailing space.
                return "Nebenstelle " + Nummer;
            }
        }
    }

    /// <summary>
    /// Ein eingetragenes Gerät.
    /// </summary>
    public sealed record Geraet
    {
        /// <summary>Die vom Server vergebene ID.</summary>
        public required string Id { get; init; }

        /// <summary>Die Kennung des Geräts.</summary>
        public string GeraeteId { get; init; } = "";

        /// <summary>Die Plattform des Geräts.</summary>
        public string Plattform { get; init; } = "";

        /// <summary>Der Name des Geräts.</summary>
        public string? GeraeteName { get; init; }

        /// <summary>Die vom Gerät gemeldete App-Version.</summary>
        public string? AppVersion { get; init; }

        /// <summary>Ob das Gerät für Push registriert ist.</summary>
        public bool PushRegistriert { get; init; }

        /// <summary>Zeitpunkt der letzten Provisionierung.</summary>
        public DateTimeOffset? ZuletztProvisioniertAm { get; init; }

        /// <summary>Roher Statuswert.</summary>
        public string Status { get; init; } = "";

        /// <inheritdoc cref="BrateLin.TelefonKi.SoftphoneProvisioning.Nebenstelle.IstAktiv"/>
        public bool IstAktiv => Status == "aktiv";
    }

    /// <summary>
    /// Das SIP-Material einer Nebenstelle.
    /// </summary>
    public sealed record SipZugang
    {
        /// <summary>Der SIP-Benutzername.</summary>
        public string Username { get; init; } = "";

        /// <summary>Das SIP-Passwort.</summary>
        public string Password { get; init; } = "";

        /// <summary>Die SIP-Domain.</summary>
        public string Domain { get; init; } = "";

        /// <summary>Der SIP-Server.</summary>
        public string? Server { get; init; }

        /// <summary>Der SIP-Port; fehlend ohne Angabe.</summary>
        public int? Port { get; init; }

        /// <summary>Der Transport-Schlüssel; fehlend gilt <c>tls</c>.</summary>
        public string? Transport { get; init; }

        /// <summary>
        /// Bildet aus <see cref="Server"/>, <see cref="Port"/> und <see cref="Transport"/>
        /// die SIP-Einstellungen. Ist der Server die Domain selbst und kein Port
        /// angegeben, bleibt der Proxy leer.
        /// </summary>
        public SipSettings Settings()
        {
            // A missing Transport falls back to the key "tls". If FromKey yields null for the key,
            // Settings throws TelefonKiException.Network with the raw value in the message. This
            // happens before any proxy is built, so callers either get complete settings or an
            // exception, never partial settings.
            SipTransport transport = SipTransportExtensions.FromKey(Transport ?? "tls") ?? throw TelefonKiException.Network(
                $"unbekannter SIP-Transport {Transport}");
            // An empty string, not null, means that no separate proxy is used. Proxy therefore
            // always holds a string in the result.
            string proxy = "";
            // A null or empty Server leaves the proxy empty, even when Port is set, so a port
            // given without a server is dropped.
            if (!string.IsNullOrEmpty(Server))
            {
                // The proxy is skipped only when Server is exactly the Domain (an ordinal,
                // case-sensitive comparison) and no port is given. For example, Domain
                // "sip.example.org" with the same Server and Port null gives proxy "". The same
                // values with Port 5061 give "sip.example.org:5061". Server "SIP.example.org" does
                // not match the domain, so it is used as the proxy.
                if (!(Server == Domain &&
                    Port is null))
                {
                    // A port is appended as host:port. Without a port, the server alone becomes
                    // the proxy: Server "proxy.example.org" with Port null gives
                    // "proxy.example.org". The port value is not range-checked, so 0 or a negative
                    // number is written into the string as it is.
                    proxy = Port is int port ? $"{Server}:{port}" : Server;
                }
            }

            // Domain, User and Password are copied without checks, so their empty-string defaults
            // pass through unchanged. Source records that these settings came from this
            // provisioning path, not from some other source.
            return new SipSettings()
            {
                Domain = Domain,
                Proxy = proxy,
                User = Username,
                Password = Password,
                Transport = transport,
                Source = SipSettingsSource.TelefonKi,
            };
        }
    }

    /// <summary>
    /// Eine zugelassene ausgehende Rufnummer.
    /// </summary>
    public sealed record AusgehendeRufnummerEintrag
    {
        /// <summary>Die Kennung der Rufnummer.</summary>
        public required string PhoneNumberId { get; init; }

        /// <summary>Der Wert der Rufnummer.</summary>
        public required string Rufnummer { get; init; }

        /// <summary>Ob dies die Standard-Rufnummer ist.</summary>
        public bool Standard { get; init; }
    }

    /// <summary>
    /// Die ausgehenden Rufnummern einer Nebenstelle.
    /// </summary>
    public sealed record AusgehendeRufnummern
    {
        /// <summary>Ob die Unterdrückung der Rufnummer erlaubt ist.</summary>
        public bool ClirErlaubt { get; init; }

        /// <summary>Die Kennung der Standard-Rufnummer.</summary>
        public string? StandardPhoneNumberId { get; init; }

        /// <summary>Die zugelassenen Rufnummern.</summary>
        public IReadOnlyList<AusgehendeRufnummerEintrag> Auswahl { get; init; } = [];

        /// <summary>Ob die Rufnummer nach Standort gewählt wird.</summary>
        public bool NachStandort { get; init; }

        /// <summary>
        /// Der als Standard gekennzeichnete Eintrag.
        /// </summary>
        public AusgehendeRufnummerEintrag? StandardEintrag =>
            Auswahl.FirstOrDefault(e => e.Standard);
    }

    /// <summary>
    /// Der Zustand von Konto, Nebenstelle und Geräten aus einem Abruf.
    /// </summary>
    public sealed record Status
    {
        /// <summary>Das Konto.</summary>
        public required SoftphoneProvisioning.Konto Konto { get; init; }

        /// <summary>Ob der Aufrufer verwalten darf.</summary>
        public bool DarfVerwalten { get; init; }

        /// <summary>Die Nebenstelle, sofern vorhanden.</summary>
        public SoftphoneProvisioning.Nebenstelle? Nebenstelle { get; init; }

        /// <summary>Die eingetragenen Geräte.</summary>
        public IReadOnlyList<SoftphoneProvisioning.Geraet> Geraete { get; init; } = [];

        /// <summary>Die ausgehenden Rufnummern, sofern abgerufen.</summary>
        public SoftphoneProvisioning.AusgehendeRufnummern? AusgehendeRufnummern { get; init; }

        /// <summary>
        /// Ob das Modul im Konto aktiv ist.
        /// </summary>
        public bool ModulAktiv => Konto.ModulAktiv;

        /// <summary>
        /// Die Beta-Weiterleitung des Kontos.
        /// </summary>
        public bool Beta => Konto.Beta;
    }

    /// <summary>
    /// Das Ergebnis einer Registrierung.
    /// </summary>
    public sealed record Registrierung
    {
        /// <summary>Die Nebenstelle.</summary>
        public required SoftphoneProvisioning.Nebenstelle Nebenstelle { get; init; }

        /// <summary>Das registrierte Gerät.</summary>
        public required SoftphoneProvisioning.Geraet Geraet { get; init; }

        /// <summary>Das SIP-Material.</summary>
        public required SoftphoneProvisioning.SipZugang Sip { get; init; }

        /// <summary>Die Beta-Weiterleitung.</summary>
        public bool Beta { get; init; }
    }

    /// <summary>
    /// Das Ergebnis eines Widerrufs.
    /// </summary>
    public sealed record Widerruf
    {
        /// <summary>Wie viele Nebenstellen widerrufen wurden.</summary>
        public int Widerrufen { get; init; }

        /// <summary>Ob die Zugangsdaten rotiert wurden.</summary>
        public bool Rotiert { get; init; }
    }
}
