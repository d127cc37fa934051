// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    using System;

    /// <summary>
    /// One audio endpoint of the machine.
    /// </summary>
    public interface IAudioVolumeControl
    {
        Guid GUID { get; }

        string FriendlyName { get; }

        AudioDeviceDataFlow DataFlow { get; }

        byte VolumePercent { get; set; }
    }
}
