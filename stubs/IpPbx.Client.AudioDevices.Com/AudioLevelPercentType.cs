// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    /// <summary>
    /// Unit of a volume level reported to the client.
    /// </summary>
    public enum AudioLevelPercentType
    {
        AudioLevelPercent
    }
}
