// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    /// <summary>
    /// Events of an audio endpoint, raised to the sinks advised on its connection point.
    /// </summary>
    public interface _IAudioVolumeControlEvents
    {
        void OnAudioVolumeEvent(
            string bstrFriendlyName,
            string bstrGUID,
            AudioDeviceFormFactor formFactor,
            AudioDeviceDataFlow dataFlow,
            byte volumePercent,
            float volume,
            int mute);
    }
}
