// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    /// <summary>
    /// The list of the machine's audio endpoints.
    /// </summary>
    public interface IAudioVolumeControlCollection
    {
        int Count { get; }

        void Initialize(string bstrName);

        void UnInitialize();

        object GetAudioVolumeControl(uint index);
    }
}
