/*
 * Registration of the SIP account as a nested record per state, like AccountPhase, with the German
 * text the views show.
 */
namespace BrateLin.Sip;

public abstract record RegistrationState
{
    public bool IsRegistered => this is Registered;

    public abstract string Text { get; }

    public sealed record Registered : RegistrationState
    {
        public override string Text => "Registriert";
    }

    public sealed record Registering : RegistrationState
    {
        public override string Text => "Registriere";
    }

    public sealed record Unregistered : RegistrationState
    {
        public override string Text => "Nicht registriert";
    }

    public sealed record Failed(int Code, string Reason) : RegistrationState
    {
        public override string Text => $"Registrierung fehlgeschlagen ({Code} {Reason})";
    }

    public static readonly RegistrationState RegisteredState = new Registered();

    public static readonly RegistrationState RegisteringState = new Registering();

    public static readonly RegistrationState UnregisteredState = new Unregistered();
}
