/*
 * Text-message seam over the realtime WebSocket; ConnectAsync takes the URL, ReceiveAsync yields
 * one message or null, and Dispose releases it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrateLin.TelefonKi
{
    /// <summary>Naht der WebSocket-Verbindung zum Realtime-Kanal.</summary>
    public interface IRealtimeSocket : System.IDisposable
    {
        Task ConnectAsync(System.Uri url, CancellationToken ct);
        Task SendAsync(string text, CancellationToken ct);
        Task<string?> ReceiveAsync(CancellationToken ct);
        Task CloseAsync();
    }
}
