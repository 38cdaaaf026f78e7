// Gerätespezifische Dienste, die der App-Lauf per DI in den dafür vorgesehenen
// Stellen einsetzt (Spezifikation Informationsarchitektur 6.5).
namespace BrateLin.Abstractions
{
    /// <summary>Adressbuch-Einstellungen (MAUI Preferences bzw. Konfigurationsdatei).</summary>
    public interface ISettingsStore
    {
        /// <summary>
        /// Null when no string is stored under the key.
        /// </summary>
        string? GetString(string key);
        void SetString(string key, string value);
        /// <summary>
        /// The nullable result lets an unset entry be told apart from false.
        /// </summary>
        bool? GetBool(string key);
        /// <summary>
        /// Unlike SetString, the value is nullable, so null can be passed in.
        /// </summary>
        void SetBool(string key, bool? value);
    }
}
