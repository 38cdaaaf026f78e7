/*
 * Holds the realtime change kinds and the categories a TelefonKi error falls into.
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
    public enum TelefonKiErrorKind { Network, Auth, SessionExpired, Server }
}
