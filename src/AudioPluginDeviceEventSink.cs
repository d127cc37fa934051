namespace IpPbx.Client.AudioDevices.SDK
{
    using IpPbx.Client.AudioDevices.Com;

    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Defines the <see cref="AudioPluginDeviceEventSink" />.
    /// </summary>
    [ComVisible(true)]
    [Guid("FC749084-0095-4d56-A740-38DCB0AB86F0")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AudioPluginDeviceEventSink : _IAudioVolumeControlEvents
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the AudioDevicePlugin.
        /// </summary>
        public AudioDevice? AudioDevicePlugin { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Occurs when Windows reports that an audio endpoint has changed the volume level or muting state of its audio stream.
        /// </summary>
        /// <param name="bstrFriendlyName">Name of device.</param>
        /// <param name="bstrGUID">Device Identifier.</param>
        /// <param name="formFactor">Device form factor.</param>
        /// <param name="dataFlow">Data flow direction.</param>
        /// <param name="volumePercent">Volume level.</param>
        /// <param name="volume">Volume scalar.</param>
        /// <param name="mute">Determines whether the device is muted; 0 = not muted.</param>
        public void OnAudioVolumeEvent(
            string bstrFriendlyName,
            string bstrGUID,
            AudioDeviceFormFactor formFactor,
            AudioDeviceDataFlow dataFlow,
            byte volumePercent,
            float volume,
            int mute)
        {
            // Forward call to plugin
            try
            {
                // Null until UpdateAudioVolumeControlList has advised all controls; events that
                // arrive earlier are dropped.
                if (this.AudioDevicePlugin is not null)
                {
                    this.AudioDevicePlugin.OnAudioVolumeEventSinkVolumeEvent(bstrFriendlyName, bstrGUID, formFactor, dataFlow, volumePercent, volume, mute);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are traced here so they never travel back through COM to the volume
                // control raising the event.
                AudioDeviceTracer.TraceException(ex);
            }
        }

        #endregion
    }
}
