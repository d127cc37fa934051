namespace IpPbx.Client.AudioDevices.SDK.Tests
{
    using IpPbx.Client.AudioDevices.Com;

    /// <summary>
    /// Test helper: a device whose modes the test sets.
    /// </summary>
    public class TestAudioDevice : AudioDevice
    {
        public AudioModeField Preferred { get; set; }

        public override string FriendlyName => "Test Headset";

        public override AudioModeField PreferredAudioModes => this.Preferred;

        public override AudioModeField SupportedAudioModes => AudioModeField.None;

        public override ushort GetDefaultVolume(AudioMode am, SoundChannel sc) => 50;

        public override bool IsSoundChannelSupported(AudioMode am, SoundChannel sc) => false;

        public override string GetSoundChannelID(SoundChannel sc) => string.Empty;

        public override bool IsChannelUsedByDevice(IAudioVolumeControl ctrl) => false;
    }
}
