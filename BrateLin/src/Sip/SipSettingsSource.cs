/*
 * Tells whether SIP settings were entered by hand or came from TelefonKi.
 */
namespace BrateLin.Sip
{
    public enum SipSettingsSource { Manual, TelefonKi }
}
