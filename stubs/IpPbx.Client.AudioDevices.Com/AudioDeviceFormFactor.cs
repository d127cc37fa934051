// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    /// <summary>
    /// Form factor of an audio endpoint. It is only passed on in volume events; no caller names a value.
    /// </summary>
    public enum AudioDeviceFormFactor
    {
    }
}
