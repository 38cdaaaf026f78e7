/*
 * Implements IRealtimeSocket with ClientWebSocket. Each string is sent as one UTF-8 text frame,
 * received messages are collected fragment by fragment until EndOfMessage, and closing performs a
 * normal-closure handshake before disposal.
 */
using System.Net.WebSockets;
using System.Text;

namespace BrateLin.TelefonKi;

/// Echte Verbindung mit <see cref="ClientWebSocket"/> aus dem Laufzeitumfang —
/// kein Drittanbieter für eine Handvoll JSON-Rahmen.
public sealed class ClientWebSocketRealtimeSocket : IRealtimeSocket
{
    private readonly ClientWebSocket _ws = new();

    public Task ConnectAsync(Uri url, CancellationToken ct)
        => _ws.ConnectAsync(url, ct);

    public Task SendAsync(string text, CancellationToken ct)
        => _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, endOfMessage: true, ct);

    // phoenix-js bettet jeden Rahmen für sich in eine Textnachricht ein; gelesen
    // wird Stück für Stück bis zum Nachrichtenende.
    public async Task<string?> ReceiveAsync(CancellationToken ct)
    {
        // The 16 KiB buffer is reused for every fragment, so a 40 KiB message takes three reads.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame gives null, which the realtime client treats as a lost connection.
                return null;
            }
            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        // Decoding waits for the whole message, so a multi-byte character split across fragments
        // stays intact.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public Task CloseAsync()
        => _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

    public void Dispose() => _ws.Dispose();
}
