/*
 * Checks the base class's tracing: event firing is traced before handlers run, and trace lines
 * keep a fixed form even when a subscriber throws. Exceptions are formatted into an array of lines
 * and sent to System.Diagnostics as errors.
 */
namespace IpPbx.Client.AudioDevices.SDK.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using IpPbx.Client.AudioDevices.Com;
    using Xunit;

    public class TracingTests
    {
        [Fact]
        public void PluginEventsReachTheirHandlersAndAreTraced()
        {
            var device = new TestAudioDevice();
            var seen = new List<string>();
            // Cutting each line at "  -> " drops the time and instance prefix, so the expected
            // text stays stable.
            device.OnTraceLine += line => seen.Add(line.Substring(line.IndexOf("  -> ", StringComparison.Ordinal)));
            device.OnHook += (hookOff, mode) => seen.Add($"OnHook {hookOff} {mode}");
            device.OnMute += mute => seen.Add($"OnMute {mute}");
            device.OnSpeakerKey += down => seen.Add($"OnSpeakerKey {down}");

            device.RaiseHook(1, AudioMode.AudiomodeHeadset);
            device.RaiseMute(1);
            device.RaiseSpeakerKey(0);

            // Each firing trace comes right before the handler's own entry.
            Assert.Equal(
                new[]
                {
                    "  -> firing OnHook (1, AudiomodeHeadset)", "OnHook 1 AudiomodeHeadset",
                    "  -> firing OnMute (1)", "OnMute 1",
                    "  -> firing OnSpeakerKey (0)", "OnSpeakerKey 0",
                },
                seen);
        }

        [Fact]
        public void TraceLinesHaveTheirFormAndSubscriberExceptionsStayOut()
        {
            var device = new TestAudioDevice();
            var lines = new List<string>();
            device.OnTraceLine += lines.Add;
            // The throwing subscriber comes second; Open must still return and the first
            // subscriber must still get the line.
            device.OnTraceLine += _ => throw new InvalidOperationException("subscriber");

            ((IAudioDevice)device).Open();

            // The form is the time with a four-digit fraction, a number in parentheses, the full
            // type name in brackets, a possibly negative instance number, then the message; Single
            // also shows that the subscriber's exception adds no line.
            Assert.Matches(
                $@"^\d\d:\d\d:\d\d:\d{{4}} \(\d+\) \[{typeof(TestAudioDevice).FullName}\] \(Inst: -?\d+\) AudioDevice: Open\(\)$",
                Assert.Single(lines));
        }

        [Fact]
        public void ExceptionsAreFormattedWithTheirInnerExceptionAndTracedAsErrors()
        {
            // The exceptions are really thrown so that both carry stack traces.
            Exception ex;
            try
            {
                try
                {
                    throw new ArgumentException("inner");
                }
                catch (Exception inner)
                {
                    throw new InvalidOperationException("outer", inner);
                }
            }
            catch (Exception outer)
            {
                ex = outer;
            }

            string[] lines = AudioDeviceTracer.FormatExceptionForTrace(ex)!;
            Assert.Equal("*** EXCEPTION (InvalidOperationException): outer", lines[0]);
            // The layout is a header, a banner, the stack trace at index 4, an inner-exception
            // banner, then the inner exception indented, 13 lines in all.
            Assert.Equal(new[] { "-------------------", " Stacktrace", "-------------------" }, lines[1..4]);
            Assert.Contains(nameof(this.ExceptionsAreFormattedWithTheirInnerExceptionAndTracedAsErrors), lines[4]);
            Assert.Equal(new[] { "-------------------", " Inner Exception", "-------------------" }, lines[5..8]);
            Assert.Equal("   *** EXCEPTION (ArgumentException): inner", lines[8]);
            Assert.Equal("    Stacktrace", lines[10]);
            Assert.Equal(13, lines.Length);
            // Null input gives null, not an empty array.
            Assert.Null(AudioDeviceTracer.FormatExceptionForTrace(null!));

            var listener = new RecordingListener();
            using (listener)
            {
                AudioDeviceTracer.TraceException(ex);
            }

            var errors = listener.Events.FindAll(e => e.Type == TraceEventType.Error).ConvertAll(e => e.Message);
            // Each formatted line is traced as its own Error event, after a prefix that ends in a
            // closing parenthesis.
            Assert.Contains(errors, m => m.EndsWith(") " + lines[0], StringComparison.Ordinal));
            Assert.Contains(errors, m => m.EndsWith(") " + lines[8], StringComparison.Ordinal));
        }
    }
}
