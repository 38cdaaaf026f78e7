/*
 * Holds the session record that the account persists as JSON, and the exception type whose Kind
 * and Status decide between renewal, blocking and user messages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateLin.TelefonKi;

/// <summary>Angemeldete telefon.ki-Sitzung (Supabase-Auth).</summary>
public sealed record TelefonKiSession
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required string UserId { get; init; }
    public required string Email { get; init; }

    /// <summary>Laeuft das Access-Token gleich ab? Dann vor der naechsten Funktion erneuern.</summary>
    public bool IsExpired(TimeProvider time)
        => ExpiresAt - time.GetUtcNow() < TimeSpan.FromSeconds(60);
}

/// <summary>
/// Art des Geraets-zu-telefon.ki-Fehlers - die Oberflaeche unterscheidet
/// Netzfehler, Anmeldefehler (neu melden), Sitzung weg (automatische Erneuerung) und
/// Server-Ablehnung.
/// </summary>
public enum TelefonKiErrorKind
{
    Network,
    Auth,
    SessionExpired,
    Server,
}

public sealed class TelefonKiException : Exception
{
    public TelefonKiErrorKind Kind { get; }
    /// <summary>
    /// Always 0 except for Server errors.
    /// </summary>
    public int Status { get; }

    private TelefonKiException(TelefonKiErrorKind kind, string message, int status = 0)
        : base(message)
    {
        Kind = kind;
        Status = status;
    }

    /// <summary>
    /// The connection prefix is added to the given message.
    /// </summary>
    public static TelefonKiException Network(string m) => new(TelefonKiErrorKind.Network, "Keine Verbindung zu telefon.ki: " + m);
    public static TelefonKiException Auth(string m) => new(TelefonKiErrorKind.Auth, m);
    public static TelefonKiException SessionExpired() => new(TelefonKiErrorKind.SessionExpired, "Die telefon.ki-Anmeldung ist abgelaufen - bitte neu anmelden.");
    /// <summary>
    /// Keeps the HTTP-like status for HandleFailure and Describe.
    /// </summary>
    public static TelefonKiException Server(int status, string m) => new(TelefonKiErrorKind.Server, m, status);
}
