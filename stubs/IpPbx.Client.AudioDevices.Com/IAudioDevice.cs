// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    /// <summary>
    /// An audio device of a plug-in, as the client calls it.
    /// </summary>
    public interface IAudioDevice
    {
        object DefaultAudioMode { get; }

        string FirmwareVersion { get; }

        int IsOpen { get; }

        object EnumSoundChannelIDs();

        void Open();

        void Close();

        void SetVolume(SoundChannel sc, ushort volume);

        int SetAudioMode(AudioMode newVal);

        void SetDisplayHookState(int hookedOff);

        void SetAudioLink(int open);

        void SetDisplayMuteState(int muted);

        int SetOpenListening(int enabled);

        void StartRinger(int ringingDevice, int silent);

        void StopRinger();

        int GetIsSoundChannelSupported(AudioMode am, SoundChannel sc);

        int GetIsAudiomodeSupported(AudioMode am);
    }
}
