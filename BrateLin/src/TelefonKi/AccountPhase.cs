/*
 * Represents each account phase as a nested record deriving from one abstract record, so phases
 * compare by value and callers can match on the type.
 */
namespace BrateLin.TelefonKi;

public abstract record AccountPhase
{
    /// <summary>
    /// Checked by type pattern, so a newly added phase counts as not busy until it is listed here.
    /// </summary>
    public bool IsBusy => this is SigningIn or WartetAufFreigabe or Provisioning;

    public sealed record SignedOut : AccountPhase
    {
    }

    public sealed record SigningIn : AccountPhase
    {
    }

    public sealed record WartetAufFreigabe(DateTimeOffset LaeuftAb) : AccountPhase;

    public sealed record Provisioning : AccountPhase
    {
    }

    public sealed record Ready : AccountPhase
    {
    }

    public sealed record Blocked(string Message) : AccountPhase;

    public sealed record SessionExpired : AccountPhase
    {
    }

    /// <summary>
    /// Shared instances for the phases without fields; because records compare by value, a new
    /// SignedOut() equals SignedOutPhase.
    /// </summary>
    public static readonly AccountPhase SignedOutPhase = new SignedOut();

    public static readonly AccountPhase SigningInPhase = new SigningIn();

    public static readonly AccountPhase ProvisioningPhase = new Provisioning();

    public static readonly AccountPhase ReadyPhase = new Ready();

    public static readonly AccountPhase SessionExpiredPhase = new SessionExpired();
}
