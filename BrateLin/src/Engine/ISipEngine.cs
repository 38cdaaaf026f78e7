/*
 * Drives the pjsip calling engine through integer handles: AddAccount returns the accId that
 * MakeCall, SetRegistration and RemoveAccount take, and MakeCall returns the callId that the
 * answer, hangup, hold, transfer, DTMF and mute methods take. State changes reach callers as
 * SipEvent values through OnEvent.
 */
using System;
using System.Collections.Generic;
using BrateLin.Sip;

namespace BrateLin.Engine
{
    /// <summary>
    /// Die pjsip-Gegenseite.
    /// </summary>
    public interface ISipEngine
    {
        event Action<SipEvent> OnEvent;

        bool IsRunning { get; }
        string Version { get; }

        void Start(string userAgent, int logLevel = 3);
        void Shutdown();

        int AddAccount(SipAccountConfig cfg); // → accId
        void RemoveAccount(int accId);
        void SetRegistration(int accId, bool renew);

        /// <summary>Anruf aufbauen; gibt die id des Anrufobjekts zurück.</summary>
        int MakeCall(int accId, string destUri, IReadOnlyList<string>? extraHeaders = null);
        /// <summary>
        /// statusCode defaults to 200; passing another code lets the same call answer with a
        /// different SIP response.
        /// </summary>
        void Answer(int callId, int statusCode = 200);
        void Hangup(int callId, int statusCode = 200);
        void Hold(int callId);
        void Unhold(int callId);
        void SendDtmf(int callId, string digits);
        void Transfer(int callId, string destUri);
        /// <summary>
        /// Joins the call to another existing call by its callId instead of by URI.
        /// </summary>
        void TransferAttended(int callId, int destCallId);
        void SetMute(int callId, bool muted);

        IReadOnlyList<AudioDevice> AudioDevices();
        void SetAudioDevices(int captureId, int playbackId);

        /// <summary>Audio zulassen/verbieten, ohne den Gesprächsaufbau zu betreiben.</summary>
        void SetAudioActive(bool active);

        bool IsAudioActive { get; }

        void Suspend(bool suspended);

        bool IsSuspended { get; }

        void HandleIpChange();
    }
}
