/*
 * Raises user-facing alerts for missed calls, failed calls, ready dial jobs and incoming calls;
 * the last two are keyed by id, so the matching Clear method can withdraw exactly that alert
 * later.
 */
using System;

// Gerätespezifische Dienste, die der App-Lauf per DI in den dafür vorgesehenen
// Stellen einsetzt (Spezifikation Informationsarchitektur 6.5).
namespace BrateLin.Abstractions
{
    /// <summary>Meldungen und Klingeln nach außen.</summary>
    public interface INotifier
    {
        void MissedCall(string handle, string displayName, DateTimeOffset at);
        void AnrufFehlgeschlagen(string titel, string gegenstelle);
        void WaehlauftragBereit(Guid auftragId, string anzeige);
        void IncomingCall(int callId, string displayName, string handle);
        void ClearIncomingCall(int callId);
        void ClearWaehlauftrag(Guid auftragId);
    }
}
