namespace IpPbx.Client.AudioDevices.SDK
{
    using IpPbx.Client.AudioDevices.Com;

    using System;
    using System.Collections;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Defines the <see cref="IAudioDeviceCollection" />
    /// </summary>
    [Guid("02007272-9EE3-4a29-BB30-7E577696D7D8")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public abstract class AudioDeviceCollection : AudioDevicePluginTraceSink, IAudioDeviceCollection, IEnumerable
    {
        #region Properties

        /// <summary>
        /// Gets the Count.
        /// </summary>
        public abstract int Count { get; }

        /// <summary>
        /// Gets the PluginFriendlyName.
        /// </summary>
        public abstract string PluginFriendlyName { get; }

        /// <summary>
        /// Gets the PluginVersion.
        /// </summary>
        public abstract string PluginVersion { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns an enumerator for the list of supported devices.
        /// </summary>
        /// <returns>Returns an enumerator.</returns>
        public abstract IEnumerator GetEnumerator();

        /// <summary>
        /// Finds all audio devices of this type.
        /// </summary>
        /// <param name="bstrRegKey">Registry key to be considered.</param>
        public abstract void Initialize(string bstrRegKey);

        /// <summary>
        /// Item with the specified name/index.
        /// </summary>
        /// <param name="index">Index of requested item.</param>
        /// <returns></returns>
        public abstract object Item(object index);

        /// <summary>
        /// Releases all resources used by this collection plug-in.
        /// </summary>
        public abstract void UnInitialize();

        /// <summary>
        /// Does nothing unless a derived collection overrides it. It is not abstract, so plug-ins
        /// that ignore device changes need no override.
        /// </summary>
        public virtual void DeviceChangedEvent()
        {
        }

        #endregion
    }
}
