/*
 * Drives the channel features of the AudioDevice base class against the static
 * AudioVolumeControlCollection.Endpoints list, which the constructor refills before each test. The
 * tests cover ID listing, volume setting, volume events, disposal, and listing while another
 * thread refreshes the device's endpoints.
 */
namespace IpPbx.Client.AudioDevices.SDK.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using IpPbx.Client.AudioDevices.Com;
    using Xunit;

    /// <summary>
    /// These tests fill the stand-in's static endpoint list, so they run one after another.
    /// </summary>
    [Collection("Endpoints")]
    public class SoundChannelTests
    {
        private readonly AudioVolumeControl speaker = new("Speakers (Test Headset)", AudioDeviceDataFlow.AudioDeviceRender);

        private readonly AudioVolumeControl microphone = new("Microphone (Test Headset)", AudioDeviceDataFlow.AudioDeviceCapture);

        /// <summary>
        /// This endpoint lacks "Test Headset" in its name, so the device must ignore it.
        /// </summary>
        private readonly AudioVolumeControl otherSpeaker = new("Speakers (Other Card)", AudioDeviceDataFlow.AudioDeviceRender);

        private readonly TestAudioDevice device = new();

        private readonly List<string> volumeEvents = new();

        public SoundChannelTests()
        {
            AudioVolumeControlCollection.Endpoints.Clear();
            AudioVolumeControlCollection.Endpoints.AddRange(new[] { this.speaker, this.microphone, this.otherSpeaker });
            // Each OnVolume call is recorded as channel, level and level type.
            this.device.OnVolume += (channel, level, type) => this.volumeEvents.Add($"{channel} {level} {type}");
        }

        private IAudioDevice Com => this.device;

        [Fact]
        public void EnumSoundChannelIDsReturnsOnlyTheDevicesEndpoints()
        {
            var ids = (object[])this.Com.EnumSoundChannelIDs();
            // IDs come back as GUID strings in endpoint-list order, with the other card left out.
            Assert.Equal(new[] { this.speaker.GUID.ToString(), this.microphone.GUID.ToString() }, ids);

            AudioVolumeControlCollection.Endpoints.Remove(this.speaker);
            AudioVolumeControlCollection.Endpoints.Remove(this.microphone);
            // A device with no matching endpoints returns an empty array.
            Assert.Empty((object[])((IAudioDevice)new TestAudioDevice()).EnumSoundChannelIDs());
        }

        [Fact]
        public void EnumSoundChannelIDsIsNotBrokenByARefreshOnAnotherThread()
        {
            var slowSpeaker = new GuidHookControl("Speakers (Test Headset)");
            AudioVolumeControlCollection.Endpoints[0] = slowSpeaker;
            // This first listing runs before the hook is set, so the hook fires only on the next
            // GUID read, inside the listing below.
            this.Com.EnumSoundChannelIDs();

            Task? refresh = null;
            slowSpeaker.OnGuidRead = () =>
            {
                // The refresh must wait until the listing is done.
                refresh = Task.Run(this.device.Refresh);
                // The one-second bound keeps the listing from hanging if the refresh stays blocked
                // until the listing finishes.
                refresh.Wait(1000);
            };
            var ids = (object[])this.Com.EnumSoundChannelIDs();
            // Waiting here makes sure the refresh has ended before the assertion; refresh is set
            // because the listing read the hooked GUID.
            refresh!.Wait();

            Assert.Equal(new[] { slowSpeaker.GUID.ToString(), this.microphone.GUID.ToString() }, ids);
        }

        [Fact]
        public void SetVolumeSetsTheEndpointOfTheChannel()
        {
            this.Com.SetVolume(SoundChannel.SoundChannelSpeaker, 30);
            this.Com.SetVolume(SoundChannel.SoundChannelMicrophone, 60);
            // 300 is out of range, so the speaker keeps 30.
            this.Com.SetVolume(SoundChannel.SoundChannelSpeaker, 300);

            Assert.Equal(30, this.speaker.VolumePercent);
            Assert.Equal(60, this.microphone.VolumePercent);
            Assert.Equal(0, this.otherSpeaker.VolumePercent);
        }

        [Fact]
        public void VolumeEventsOfTheDevicesEndpointsRaiseOnVolume()
        {
            // Listing first makes the device take up its endpoints before their volumes change.
            this.Com.EnumSoundChannelIDs();

            this.speaker.VolumePercent = 40;
            this.microphone.VolumePercent = 25;
            this.otherSpeaker.VolumePercent = 70;
            var sink = new AudioPluginDeviceEventSink { AudioDevicePlugin = this.device };
            // Neither sink event adds an entry: one names another card's endpoint, and the other
            // passes an ID that is not a GUID.
            sink.OnAudioVolumeEvent("Speakers (Other Card)", this.otherSpeaker.GUID.ToString(), default, AudioDeviceDataFlow.AudioDeviceRender, 70, 0.7f, 0);
            sink.OnAudioVolumeEvent("Speakers (Test Headset)", "not a guid", default, AudioDeviceDataFlow.AudioDeviceRender, 10, 0.1f, 0);

            Assert.Equal(
                new[] { "SoundChannelSpeaker 40 AudioLevelPercent", "SoundChannelMicrophone 25 AudioLevelPercent" },
                this.volumeEvents);
        }

        [Fact]
        public void DisposeEndsTheVolumeEvents()
        {
            this.Com.EnumSoundChannelIDs();

            // Disposing before the volume change below checks that no event reaches the device
            // afterwards.
            this.device.Dispose();
            var listener = new RecordingListener();
            using (listener)
            {
                // A sink left advised would still call the disposed device, which traces the failure.
                this.speaker.VolumePercent = 50;
            }

            Assert.DoesNotContain(listener.Events, e => e.Message.Contains(nameof(NullReferenceException)));

            // A second Dispose must not throw; afterwards no volume event has been recorded and
            // the listing is empty.
            this.device.Dispose();
            Assert.Empty(this.volumeEvents);
            Assert.Empty((object[])this.Com.EnumSoundChannelIDs());
        }

        /// <summary>
        /// An endpoint that runs <see cref="OnGuidRead"/> once, when its GUID is next read through <see cref="IAudioVolumeControl"/>.
        /// </summary>
        private class GuidHookControl : AudioVolumeControl, IAudioVolumeControl
        {
            public GuidHookControl(string friendlyName)
                : base(friendlyName, AudioDeviceDataFlow.AudioDeviceRender)
            {
            }

            public Action? OnGuidRead { get; set; }

            /// <summary>
            /// Reimplementing the interface property means only reads through IAudioVolumeControl
            /// run the hook, while this.GUID below reads the base property without recursion.
            /// </summary>
            Guid IAudioVolumeControl.GUID
            {
                get
                {
                    var hook = this.OnGuidRead;
                    // Clearing the hook before invoking it makes it run once, even if it reads the
                    // GUID again.
                    this.OnGuidRead = null;
                    hook?.Invoke();
                    return this.GUID;
                }
            }
        }
    }
}
