/*
 * Checks that the base class's IAudioDevice state setters translate integer arguments into the
 * bool overrides that TestAudioDevice records.
 */
namespace IpPbx.Client.AudioDevices.SDK.Tests
{
    using IpPbx.Client.AudioDevices.Com;
    using Xunit;

    public class DeviceStateTests
    {
        [Fact]
        public void SetOpenListeningCallsTheOverrideOnlyOnAChange()
        {
            var device = new TestAudioDevice { ChangeAnswer = true };
            IAudioDevice com = device;

            // Open listening starts off, so setting 0 is no change: 0 is returned and the override
            // is not called.
            Assert.Equal(0, com.SetOpenListening(0));
            Assert.Empty(device.Calls);

            // A real change calls the override and returns its answer.
            Assert.Equal(1, com.SetOpenListening(1));
            Assert.Equal(new[] { "OnOpenListeningChanged True" }, device.Calls);
        }

        [Fact]
        public void RingerCallsSetRingerWithTheSilentFlagInverted()
        {
            var device = new TestAudioDevice();
            IAudioDevice com = device;

            // StartRinger(1, 0) gives SetRinger(True, True), StartRinger(1, 1) gives
            // SetRinger(False, True), and StopRinger clears both.
            com.StartRinger(1, 0);
            com.StartRinger(1, 1);
            com.StopRinger();

            Assert.Equal(new[] { "SetRinger True True", "SetRinger False True", "SetRinger False False" }, device.Calls);
        }

        [Fact]
        public void DisplayStatesPassNonZeroAsTrue()
        {
            var device = new TestAudioDevice();
            IAudioDevice com = device;

            // 2 and -1 also count as true, because any nonzero value does.
            com.SetDisplayHookState(2);
            com.SetDisplayHookState(0);
            com.SetAudioLink(-1);
            com.SetAudioLink(0);
            com.SetDisplayMuteState(1);
            com.SetDisplayMuteState(0);

            Assert.Equal(
                new[] { "SetHookedOff True", "SetHookedOff False", "SetAudioLink True", "SetAudioLink False", "SetMuted True", "SetMuted False" },
                device.Calls);
        }
    }
}
