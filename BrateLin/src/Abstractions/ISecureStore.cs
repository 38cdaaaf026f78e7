// Gerätespezifische Dienste, die der App-Lauf per DI in den dafür vorgesehenen
// Stellen einsetzt (Spezifikation Informationsarchitektur 6.5).
namespace BrateLin.Abstractions
{
    /// <summary>Sicherer Speicher für das Geheimnis.</summary>
    public interface ISecureStore
    {
        /// <summary>
        /// Null means nothing is stored under the key.
        /// </summary>
        string? Read(string key);
        /// <summary>
        /// Writes the secret under the same key that Read and Delete use.
        /// </summary>
        void Write(string key, string value);
        void Delete(string key);
    }
}
