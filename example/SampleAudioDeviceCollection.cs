/*
 * Holds the plug-in's devices in a list that Initialize fills with one SampleAudioDevice and
 * UnInitialize empties, so Count, enumeration and Item see a device only between those two calls.
 */
namespace IpPbx.Client.AudioDevices.SDK.Example
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// The plug-in's collection of devices, as a plug-in author writes it with the SDK.
    /// </summary>
    public class SampleAudioDeviceCollection : AudioDeviceCollection
    {
        private readonly List<SampleAudioDevice> devices = new();

        public override int Count => this.devices.Count;

        public override string PluginFriendlyName => "Sample USB Headset Plug-in";

        public override string PluginVersion => "1.0";

        public override IEnumerator GetEnumerator() => this.devices.GetEnumerator();

        public override void Initialize(string bstrRegKey)
        {
            this.Trace($"Initialize ({bstrRegKey})");
            this.devices.Add(new SampleAudioDevice("USB Headset"));
        }

        /// <summary>
        /// The index arrives as an object and goes through Convert.ToInt32, so any convertible
        /// value works; an index outside 0 to Count-1 throws from the list.
        /// </summary>
        public override object Item(object index) => this.devices[Convert.ToInt32(index)];

        public override void UnInitialize()
        {
            this.Trace("UnInitialize ()");
            this.devices.Clear();
        }
    }
}
