// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    /// <summary>
    /// A plug-in's collection of audio devices, as the client calls it.
    /// </summary>
    public interface IAudioDeviceCollection
    {
        void Initialize(string bstrRegKey);

        object Item(object index);

        void UnInitialize();
    }
}
