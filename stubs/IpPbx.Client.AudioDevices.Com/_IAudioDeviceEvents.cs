// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    /// <summary>
    /// Source interface of the device events, named by AudioDevice's ComSourceInterfaces attribute.
    /// </summary>
    public interface _IAudioDeviceEvents
    {
    }
}
