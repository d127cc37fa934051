/*
 * Describes one headset to the plug-in host by overriding AudioDevice with fixed mode sets, a flat
 * default volume and sound-channel lookups that map the microphone to the capture endpoint and
 * every other channel to the speaker endpoint. Mode changes are traced and accepted only when the
 * new mode passes IsAudiomodeSupported.
 */
namespace IpPbx.Client.AudioDevices.SDK.Example
{
    using IpPbx.Client.AudioDevices.Com;

    /// <summary>
    /// One device of the plug-in: a USB headset that can also be used hands-free.
    /// </summary>
    public class SampleAudioDevice : AudioDevice
    {
        private readonly string name;

        public SampleAudioDevice(string name)
        {
            this.name = name;
        }

        public override string FriendlyName => this.name;

        public override AudioModeField PreferredAudioModes => AudioModeField.Headset;

        public override AudioModeField SupportedAudioModes => AudioModeField.Handsfree;

        /// <summary>
        /// Every mode and channel starts at 50.
        /// </summary>
        public override ushort GetDefaultVolume(AudioMode am, SoundChannel sc) => 50;

        /// <summary>
        /// A channel counts as supported exactly when its mode does.
        /// </summary>
        public override bool IsSoundChannelSupported(AudioMode am, SoundChannel sc) => this.IsAudiomodeSupported(am);

        public override string GetSoundChannelID(SoundChannel sc)
        {
            IAudioVolumeControl? avc = sc == SoundChannel.SoundChannelMicrophone ? this.GetCaptureDeviceDescription() : this.GetSpeakerDeviceDescription();
            // When no endpoint matches, the ID is an empty string rather than null.
            return avc is null ? string.Empty : FormatGuidForLineMgr(avc.GUID);
        }

        // The headset's endpoints carry its name, e.g. "Speakers (USB Headset)".
        public override bool IsChannelUsedByDevice(IAudioVolumeControl ctrl) => ctrl.FriendlyName.Contains(this.name);

        protected override bool OnAudiomodeChanged(AudioMode oldVal, AudioMode newVal)
        {
            this.Trace($"OnAudiomodeChanged ({oldVal} -> {newVal})");
            return this.IsAudiomodeSupported(newVal);
        }
    }
}
