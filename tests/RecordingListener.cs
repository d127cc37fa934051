/*
 * Adds itself to the global Trace.Listeners on construction and removes itself on Dispose, so it
 * captures events from any code that traces in between.
 */
namespace IpPbx.Client.AudioDevices.SDK.Tests
{
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// Test helper: records the System.Diagnostics trace events while it is not disposed.
    /// </summary>
    public sealed class RecordingListener : TraceListener
    {
        public RecordingListener()
        {
            Trace.Listeners.Add(this);
        }

        public List<(TraceEventType Type, string Message)> Events { get; } = new();

        public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
        {
            // Tracing can come from other threads, so additions are locked.
            lock (this.Events)
            {
                // A null message is stored as empty so that tests can call Contains on every
                // entry.
                this.Events.Add((eventType, message ?? string.Empty));
            }
        }

        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message)
        {
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
