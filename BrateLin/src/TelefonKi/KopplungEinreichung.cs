/*
 * Holds the data of one pending device pairing and the reply to a pairing status query.
 * KopplungEinreichung carries the pairing id, the device secret and the expiry, with a default
 * polling interval of two seconds. KopplungErgebnis carries the status string plus an optional
 * token hash, email and polling interval.
 */
using System;

namespace BrateLin.TelefonKi
{
    /// <summary>Versandte Eckdaten einer laufenden Geraetekopplung.</summary>
    public sealed record KopplungEinreichung
    {
        public required string KopplungId { get; init; }
        public required string GeraeteGeheimnis { get; init; }
        public required DateTimeOffset LaeuftAb { get; init; }
        /// <summary>Sekunden zwischen zwei Abfragen.</summary>
        public int AbfrageIntervallS { get; init; } = 2;
    }

    /// <summary>Antwort der kopplung-status-Abfrage an den Endpunkten.</summary>
    public sealed record KopplungErgebnis
    {
        /// <summary>Status der Kopplung, etwa wartet oder freigegeben.</summary>
        public required string Status { get; init; }
        /// <summary>Schluessel des Telefon-Tokens.</summary>
        public string? TokenHash { get; init; }
        public string? Email { get; init; }
        /// <summary>Sekunden zwischen zwei Abfragen, falls vorgegeben.</summary>
        public int? AbfrageIntervallS { get; init; }

        /// <summary>
        /// Status is compared exactly and case-sensitively, so any other value makes both Wartet
        /// and Freigegeben false.
        /// </summary>
        public bool Wartet => Status == "wartet";
        public bool Freigegeben => Status == "freigegeben";
    }
}
