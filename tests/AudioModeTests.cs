namespace IpPbx.Client.AudioDevices.SDK.Tests
{
    using IpPbx.Client.AudioDevices.Com;
    using Xunit;

    public class AudioModeTests
    {
        [Fact]
        public void DefaultAudioModeListsThePreferredModesInOrder()
        {
            IAudioDevice device = new TestAudioDevice { Preferred = AudioModeField.Headset | AudioModeField.Handsfree };
            Assert.Equal(new[] { AudioMode.AudiomodeHeadset, AudioMode.AudiomodeHandsfree }, device.DefaultAudioMode);

            device = new TestAudioDevice { Preferred = AudioModeField.None };
            Assert.Empty((AudioMode[])device.DefaultAudioMode);
        }
    }
}
