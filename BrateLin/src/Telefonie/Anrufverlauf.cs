/*
 * Call log entry kinds and outgoing number options: default, number, anonymous.
 */
namespace BrateLin.Telefonie
{
    public enum AnrufArt { Eingehend, Ausgehend, Verpasst, Abgewiesen }
    public enum AusgehendeRufnummerArt { Standard, Rufnummer, Anonym }
}
