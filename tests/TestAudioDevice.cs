/*
 * Exposes settable answers and an ordered call log so tests can see how the AudioDevice base class
 * maps its interface calls onto overrides. It also turns the protected Fire methods and the
 * endpoint refresh into public calls.
 */
namespace IpPbx.Client.AudioDevices.SDK.Tests
{
    using System.Collections.Generic;
    using IpPbx.Client.AudioDevices.Com;

    /// <summary>
    /// Test helper: a device that records what its overrides receive and answers as the test sets it.
    /// It uses the endpoints whose friendly name contains "Test Headset".
    /// </summary>
    public class TestAudioDevice : AudioDevice
    {
        public AudioModeField Preferred { get; set; }

        public AudioModeField Supported { get; set; }

        /// <summary>
        /// Returned by both OnAudiomodeChanged and OnOpenListeningChanged.
        /// </summary>
        public bool ChangeAnswer { get; set; }

        /// <summary>
        /// Entries are appended in call order and compared as exact strings.
        /// </summary>
        public List<string> Calls { get; } = new();

        public override string FriendlyName => "Test Headset";

        public override AudioModeField PreferredAudioModes => this.Preferred;

        public override AudioModeField SupportedAudioModes => this.Supported;

        public override ushort GetDefaultVolume(AudioMode am, SoundChannel sc) => 50;

        /// <summary>
        /// Only the headset microphone is supported, which gives the mode tests one 1 and one 0.
        /// </summary>
        public override bool IsSoundChannelSupported(AudioMode am, SoundChannel sc) => am == AudioMode.AudiomodeHeadset && sc == SoundChannel.SoundChannelMicrophone;

        public override string GetSoundChannelID(SoundChannel sc) => string.Empty;

        /// <summary>
        /// Matches by substring, so "Speakers (Test Headset)" is used and "Speakers (Other Card)"
        /// is not.
        /// </summary>
        public override bool IsChannelUsedByDevice(IAudioVolumeControl ctrl) => ctrl.FriendlyName.Contains(this.FriendlyName);

        public override void SetRinger(bool ringing, bool isRingingDevice) => this.Calls.Add($"SetRinger {ringing} {isRingingDevice}");

        public override void SetHookedOff(bool hookedOff) => this.Calls.Add($"SetHookedOff {hookedOff}");

        public override void SetAudioLink(bool open) => this.Calls.Add($"SetAudioLink {open}");

        public override void SetMuted(bool muted) => this.Calls.Add($"SetMuted {muted}");

        /// <summary>
        /// These let tests raise the plug-in events that the base class fires and traces.
        /// </summary>
        public void RaiseHook(int hookOff, AudioMode mode) => this.FireOnHook(hookOff, mode);

        public void RaiseMute(int mute) => this.FireOnMute(mute);

        public void RaiseSpeakerKey(int down) => this.FireOnSpeakerKey(down);

        /// <summary>
        /// Lets a test refresh the endpoint list from another thread.
        /// </summary>
        public void Refresh() => this.UpdateAudioVolumeControlList();

        protected override bool OnAudiomodeChanged(AudioMode oldVal, AudioMode newVal)
        {
            this.Calls.Add($"OnAudiomodeChanged {oldVal} {newVal}");
            return this.ChangeAnswer;
        }

        protected override bool OnOpenListeningChanged(bool openListeningEnabled)
        {
            this.Calls.Add($"OnOpenListeningChanged {openListeningEnabled}");
            return this.ChangeAnswer;
        }
    }
}
