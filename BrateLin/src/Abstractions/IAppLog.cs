// Gerätespezifische Dienste, die der App-Lauf per DI in den dafür vorgesehenen
// Stellen einsetzt (Spezifikation Informationsarchitektur 6.5).
namespace BrateLin.Abstractions
{
    /// <summary>Niedrigschwellige Diagnosemeldungen der App.</summary>
    public interface IAppLog
    {
        /// <summary>
        /// Takes one ready-made diagnostic line; there is no level or category, so callers format
        /// the text themselves.
        /// </summary>
        void Add(string line);
    }
}
