// Gerätespezifische Dienste, die der App-Lauf per DI in den dafür vorgesehenen
// Stellen einsetzt (Spezifikation Informationsarchitektur 6.5).
namespace BrateLin.Abstractions
{
    /// <summary>Geräteangaben für DeviceInfo/UserAgent.</summary>
    public interface IDeviceInfo
    {
        /// <summary>
        /// All four are read-only, non-nullable strings; UserAgent stands apart from the other
        /// three, so implementations supply it whole.
        /// </summary>
        string Platform { get; }
        string DeviceName { get; }
        string AppVersion { get; }
        string UserAgent { get; }
    }
}
