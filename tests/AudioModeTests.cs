/*
 * Checks how the AudioDevice base class turns TestAudioDevice's mode flags and override answers
 * into the values its IAudioDevice interface returns.
 */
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
            // Flags become modes in a fixed order, with headset before hands-free.
            Assert.Equal(new[] { AudioMode.AudiomodeHeadset, AudioMode.AudiomodeHandsfree }, device.DefaultAudioMode);

            device = new TestAudioDevice { Preferred = AudioModeField.None };
            // With no preferred flag the list is empty, not null.
            Assert.Empty((AudioMode[])device.DefaultAudioMode);
        }

        [Fact]
        public void ModeQueriesAnswerOneOrZero()
        {
            IAudioDevice device = new TestAudioDevice { Preferred = AudioModeField.Headset, Supported = AudioModeField.Handsfree };

            // A mode counts as supported if it is either preferred or supported; AudiomodeNone
            // answers 0 here.
            Assert.Equal(1, device.GetIsAudiomodeSupported(AudioMode.AudiomodeHeadset));
            Assert.Equal(1, device.GetIsAudiomodeSupported(AudioMode.AudiomodeHandsfree));
            Assert.Equal(0, device.GetIsAudiomodeSupported(AudioMode.AudiomodeNone));
            // Channel queries return the override's bool as 1 or 0.
            Assert.Equal(1, device.GetIsSoundChannelSupported(AudioMode.AudiomodeHeadset, SoundChannel.SoundChannelMicrophone));
            Assert.Equal(0, device.GetIsSoundChannelSupported(AudioMode.AudiomodeHeadset, SoundChannel.SoundChannelSpeaker));
        }

        [Fact]
        public void SetAudioModeReturnsTheOverridesAnswerAndKeepsTheNewMode()
        {
            var device = new TestAudioDevice { ChangeAnswer = true };
            IAudioDevice com = device;

            Assert.Equal(1, com.SetAudioMode(AudioMode.AudiomodeHeadset));
            Assert.Equal(AudioMode.AudiomodeHeadset, device.CurrentAudioMode);

            device.ChangeAnswer = false;
            // The override's false becomes 0, yet CurrentAudioMode still takes the new mode.
            Assert.Equal(0, com.SetAudioMode(AudioMode.AudiomodeHandsfree));
            Assert.Equal(AudioMode.AudiomodeHandsfree, device.CurrentAudioMode);

            // Setting the mode that is already current returns 0 without calling the override, so
            // Calls keeps only two entries.
            Assert.Equal(0, com.SetAudioMode(AudioMode.AudiomodeHandsfree));
            Assert.Equal(
                new[] { "OnAudiomodeChanged AudiomodeNone AudiomodeHeadset", "OnAudiomodeChanged AudiomodeHeadset AudiomodeHandsfree" },
                device.Calls);
        }
    }
}
