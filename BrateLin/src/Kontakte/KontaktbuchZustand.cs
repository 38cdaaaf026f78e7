/*
 * Load states of the address book: empty, loading, ready, failed.
 */
namespace BrateLin.Kontakte
{
    public enum KontaktbuchZustand { Leer, Laedt, Bereit, Fehler }
}
