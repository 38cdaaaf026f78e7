// Gerätespezifische Dienste, die der App-Lauf per DI in den dafür vorgesehenen
// Stellen einsetzt (Spezifikation Informationsarchitektur 6.5).
namespace BrateLin.Abstractions
{
    /// <summary>Klingelton abspielen (oder nicht).</summary>
    public interface IRingtonePlayer
    {
        /// <summary>
        /// Starts the ringtone chosen by key.
        /// </summary>
        void Play(string key);
        /// <summary>
        /// Takes no key, so it cannot stop just one ringtone.
        /// </summary>
        void Silence();
    }
}
