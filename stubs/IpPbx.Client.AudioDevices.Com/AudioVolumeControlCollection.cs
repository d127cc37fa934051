// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Lists the machine's audio endpoints. <see cref="Endpoints"/> stands for the sound system; callers fill it.
    /// </summary>
    public class AudioVolumeControlCollection : IAudioVolumeControlCollection
    {
        private List<AudioVolumeControl> controls = new();

        /// <summary>
        /// Gets the endpoints of the sound system.
        /// </summary>
        public static List<AudioVolumeControl> Endpoints { get; } = new();

        /// <inheritdoc/>
        public int Count => this.controls.Count;

        /// <summary>
        /// Takes the endpoints whose friendly name equals <paramref name="bstrName"/>; all of them when it is empty.
        /// </summary>
        /// <param name="bstrName">Friendly name of the endpoints wanted.</param>
        public void Initialize(string bstrName)
        {
            this.controls = Endpoints.Where(e => bstrName.Length == 0 || e.FriendlyName == bstrName).ToList();
        }

        /// <inheritdoc/>
        public void UnInitialize()
        {
            this.controls = new();
        }

        /// <inheritdoc/>
        public object GetAudioVolumeControl(uint index)
        {
            return this.controls[(int)index];
        }
    }
}
