/*
 * Holds the realtime change kinds.
 */
namespace BrateLin.TelefonKi
{
    /// <summary>Fachliche Art einer Veränderung im Datenstand (Supabase-Realtime-Ereignis).</summary>
    public enum RealtimeChangeKind
    {
        Insert,
        Update,
        Delete,
    }
}
