namespace IpPbx.Client.AudioDevices.SDK.Example
{
    using IpPbx.Client.AudioDevices.Com;

    using System;

    /// <summary>
    /// The host's part: what the client does with a plug-in, without COM.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The machine's sound system: the headset's two endpoints and a speaker of another sound card.
            AudioVolumeControlCollection.Endpoints.Add(new AudioVolumeControl("Speakers (USB Headset)", AudioDeviceDataFlow.AudioDeviceRender));
            AudioVolumeControlCollection.Endpoints.Add(new AudioVolumeControl("Microphone (USB Headset)", AudioDeviceDataFlow.AudioDeviceCapture));
            AudioVolumeControlCollection.Endpoints.Add(new AudioVolumeControl("Speakers (Onboard Audio)", AudioDeviceDataFlow.AudioDeviceRender));
            foreach (var endpoint in AudioVolumeControlCollection.Endpoints)
            {
                Console.WriteLine($"Endpoint {endpoint.FriendlyName}: {endpoint.GUID}");
            }

            IAudioDeviceCollection plugin = new SampleAudioDeviceCollection();
            plugin.Initialize(string.Empty);
            var device = (IAudioDevice)plugin.Item(0);

            // Through COM the client advises a sink on the device's source interface; here it subscribes directly.
            var deviceEvents = (AudioDevice)device;
            deviceEvents.OnTraceLine += line => Console.WriteLine($"OnTraceLine: {line}");
            deviceEvents.OnVolume += (channel, level, type) => Console.WriteLine($"OnVolume: {channel} {level} {type}");

            device.Open();
            Console.WriteLine($"DefaultAudioMode: {string.Join(", ", (AudioMode[])device.DefaultAudioMode)}");
            Console.WriteLine($"SetAudioMode(AudiomodeHeadset): {device.SetAudioMode(AudioMode.AudiomodeHeadset)}");
            Console.WriteLine($"EnumSoundChannelIDs: {string.Join(", ", (object[])device.EnumSoundChannelIDs())}");
            device.SetVolume(SoundChannel.SoundChannelSpeaker, 40);
            device.StartRinger(1, 0);
            device.StopRinger();
            device.Close();
            ((IDisposable)device).Dispose();
            plugin.UnInitialize();
        }
    }
}
