/*
 * The SIP access of the phone: what the user or TelefonKi provisioning set, the account
 * configuration the engine takes from it, and the store that keeps it between starts with the
 * password in the secure store.
 */
using BrateLin.Abstractions;

namespace BrateLin.Sip;

/// <summary>Was die Engine fuer ein Konto braucht.</summary>
public sealed record SipAccountConfig(
    string IdUri,
    string RegistrarUri,
    string? ProxyUri,
    string User,
    string Password,
    SipTransport Transport,
    SrtpMode Srtp = SrtpMode.Disabled,
    int RegTimeoutSeconds = 300,
    string? ContactUriParams = null);

/// <summary>SIP-Zugangsdaten; Proxy ist leer, wenn die Domain selbst angesprochen wird.</summary>
public sealed record SipSettings
{
    public string Domain { get; init; } = "";
    public string Proxy { get; init; } = "";
    public string User { get; init; } = "";
    public string Password { get; init; } = "";
    public SipTransport Transport { get; init; } = SipTransport.Udp;
    public SipSettingsSource Source { get; init; } = SipSettingsSource.Manual;

    public bool IsComplete => Domain.Length > 0 && User.Length > 0 && Password.Length > 0;

    public string DisplayAddress => User + "@" + Domain;

    /// <summary>
    /// sip:user@domain as identity, sip:domain as registrar and the proxy as loose route; UDP
    /// needs no transport parameter.
    /// </summary>
    public SipAccountConfig AccountConfig
    {
        get
        {
            var transport = Transport == SipTransport.Udp ? "" : ";transport=" + Transport.Key();
            return new SipAccountConfig(
                "sip:" + User + "@" + Domain,
                "sip:" + Domain + transport,
                Proxy.Length > 0 ? "sip:" + Proxy + ";lr" + transport : null,
                User,
                Password,
                Transport);
        }
    }
}

public static class SipTransportExtensions
{
    public static string Key(this SipTransport t) => t switch
    {
        SipTransport.Tcp => "tcp",
        SipTransport.Tls => "tls",
        _ => "udp",
    };

    public static SipTransport? FromKey(string key) => key.Trim().ToLowerInvariant() switch
    {
        "udp" => SipTransport.Udp,
        "tcp" => SipTransport.Tcp,
        "tls" => SipTransport.Tls,
        _ => null,
    };
}

/// <summary>Die Zugangsdaten in den Einstellungen, das Passwort im sicheren Speicher.</summary>
public sealed class SipSettingsStore(ISecureStore secure, ISettingsStore settings)
{
    private const string PasswordItem = "sip.password";

    public SipSettings Load() => new()
    {
        Domain = settings.GetString("sip.domain") ?? "",
        Proxy = settings.GetString("sip.proxy") ?? "",
        User = settings.GetString("sip.user") ?? "",
        Password = secure.Read(PasswordItem) ?? "",
        Transport = SipTransportExtensions.FromKey(settings.GetString("sip.transport") ?? "") ?? SipTransport.Udp,
        Source = settings.GetString("sip.source") == "telefonki" ? SipSettingsSource.TelefonKi : SipSettingsSource.Manual,
    };

    public void Save(SipSettings s)
    {
        settings.SetString("sip.domain", s.Domain);
        settings.SetString("sip.proxy", s.Proxy);
        settings.SetString("sip.user", s.User);
        settings.SetString("sip.transport", s.Transport.Key());
        settings.SetString("sip.source", s.Source == SipSettingsSource.TelefonKi ? "telefonki" : "manual");
        secure.Write(PasswordItem, s.Password);
    }

    public void Clear()
    {
        Save(new SipSettings());
        secure.Delete(PasswordItem);
    }
}
