// Gerätespezifische Dienste, die der App-Lauf per DI in den dafür vorgesehenen
// Stellen einsetzt (Spezifikation Informationsarchitektur 6.5).
namespace BrateLin.Abstractions
{
    /// <summary>Datei-Snapshots im Cache-Ordner (Stand-letzte-synchron).</summary>
    public interface ICacheStore
    {
        /// <summary>
        /// Null means no snapshot is stored under this name, and callers must handle that.
        /// </summary>
        string? Read(string name);
        /// <summary>
        /// Saves the JSON text under the name that Read later takes; null removes the snapshot.
        /// </summary>
        void Write(string name, string? json);
    }
}
