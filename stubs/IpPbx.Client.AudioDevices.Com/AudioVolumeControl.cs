// Stand-in for the telephony client's COM type library IpPbx.Client.AudioDevices.Com, which cannot be had here.
// Plain managed code: there is no COM on these machines.
namespace IpPbx.Client.AudioDevices.Com
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// One audio endpoint. Its only connection point is the one for <see cref="_IAudioVolumeControlEvents"/>.
    /// </summary>
    public class AudioVolumeControl : IAudioVolumeControl, IConnectionPointContainer, IConnectionPoint
    {
        /// <summary>
        /// CONNECT_E_NOCONNECTION: the object has no connection point for the interface asked for.
        /// </summary>
        private const int ConnectENoConnection = unchecked((int)0x80040200);

        private readonly Dictionary<int, _IAudioVolumeControlEvents> sinks = new();

        private int lastCookie;

        private byte volumePercent;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioVolumeControl"/> class with a new GUID.
        /// </summary>
        /// <param name="friendlyName">Name of the endpoint.</param>
        /// <param name="dataFlow">Data flow direction of the endpoint.</param>
        public AudioVolumeControl(string friendlyName, AudioDeviceDataFlow dataFlow)
        {
            this.FriendlyName = friendlyName;
            this.DataFlow = dataFlow;
        }

        /// <inheritdoc/>
        public Guid GUID { get; } = Guid.NewGuid();

        /// <inheritdoc/>
        public string FriendlyName { get; }

        /// <inheritdoc/>
        public AudioDeviceDataFlow DataFlow { get; }

        /// <summary>
        /// Gets or sets the volume in percent. Setting it raises OnAudioVolumeEvent on every advised sink.
        /// </summary>
        public byte VolumePercent
        {
            get
            {
                return this.volumePercent;
            }

            set
            {
                this.volumePercent = value;
                foreach (var sink in this.sinks.Values.ToList())
                {
                    sink.OnAudioVolumeEvent(this.FriendlyName, this.GUID.ToString(), default, this.DataFlow, value, value / 100f, 0);
                }
            }
        }

        /// <inheritdoc/>
        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(_IAudioVolumeControlEvents).GUID)
            {
                throw new COMException("No connection point for this interface.", ConnectENoConnection);
            }

            ppCP = this;
        }

        /// <inheritdoc/>
        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++this.lastCookie;
            this.sinks[pdwCookie] = (_IAudioVolumeControlEvents)pUnkSink;
        }

        /// <inheritdoc/>
        public void Unadvise(int dwCookie)
        {
            this.sinks.Remove(dwCookie);
        }

        /// <inheritdoc/>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotSupportedException();

        /// <inheritdoc/>
        public void GetConnectionInterface(out Guid pIID) => throw new NotSupportedException();

        /// <inheritdoc/>
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => throw new NotSupportedException();

        /// <inheritdoc/>
        public void EnumConnections(out IEnumConnections ppEnum) => throw new NotSupportedException();
    }
}
