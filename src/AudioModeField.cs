namespace IpPbx.Client.AudioDevices.SDK
{
    using System;

    /// <summary>
    /// Audio mode indicator
    /// </summary>
    [Flags]
    public enum AudioModeField
    {
        /// <summary>
        /// Undefined audio mode.
        /// </summary>
        None = 0,

        /// <summary>
        /// Native handset mode (a.k.a. "aircom").
        /// </summary>
        Handset = 1,

        /// <summary>
        /// Headset mode, e.g. USB, Bluetooth.
        /// </summary>
        Headset = 2,

        /// <summary>
        /// Hands free mode, a.k.a. "speakerphone".
        /// </summary>
        Handsfree = 4
    }
}
