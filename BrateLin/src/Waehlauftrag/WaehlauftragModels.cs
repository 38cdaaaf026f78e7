/*
 * Immutable records carry a claim reply (win flag, status, optional job details) and a status
 * reply, and an extension turns a dial-job outcome into the service's text key.
 */
using System;

namespace BrateLin.Waehlauftrag;

public sealed record WaehlauftragClaimAntwort
{
    public bool Gewonnen { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null when no value is set.
    /// </summary>
    public string Status { get; init; } = "";
    public AuftragDaten? Auftrag { get; init; }

    public sealed record AuftragDaten
    {
        public string Id { get; init; } = "";
        public string ZielNummer { get; init; } = "";
        /// <summary>
        /// Nullable, unlike ZielNummer, so callers must handle its absence.
        /// </summary>
        public string? ZielNummerKanonisch { get; init; }
        public string? Anzeigename { get; init; }
        public DateTimeOffset? LaeuftAbAm { get; init; }
        public Kontext? Kontext { get; init; }
    }

    public sealed record Kontext
    {
        public string? Quelle { get; init; }
    }
}

public sealed record WaehlauftragStatusAntwort
{
    public string Status { get; init; } = "";
    public bool Uebergang { get; init; }
}

public static class WaehlauftragStatusExtensions
{
    /// <summary>
    /// Only Gestartet and Fehlgeschlagen get their own keys; any other value falls through the
    /// discard to "abgebrochen".
    /// </summary>
    public static string Key(this WaehlauftragStatus s) => s switch
    {
        WaehlauftragStatus.Gestartet => "gestartet",
        WaehlauftragStatus.Fehlgeschlagen => "fehlgeschlagen",
        _ => "abgebrochen"
    };
}
