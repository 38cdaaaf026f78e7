/*
 * Status of a dial job: started, failed or cancelled.
 */
namespace BrateLin.Waehlauftrag
{
    public enum WaehlauftragStatus { Gestartet, Fehlgeschlagen, Abgebrochen }
}
