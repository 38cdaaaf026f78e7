// Reine Modelle der SIP-Engine (Spezifikation Abschnitt 5.7).
namespace BrateLin.Sip
{
    /// <summary>
    /// Signalling transport used for an account.
    /// </summary>
    public enum SipTransport { Udp, Tcp, Tls }
    /// <summary>
    /// Whether SRTP media encryption is off, offered or required.
    /// </summary>
    public enum SrtpMode { Disabled, Optional, Mandatory }
    public enum CallState { Unknown, Null, Calling, Incoming, Early, Connecting, Confirmed, Disconnected }
}
