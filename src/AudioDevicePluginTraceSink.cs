namespace IpPbx.Client.AudioDevices.SDK
{
    using System;

    /// <summary>
    /// Defines the <see cref="AudioDevicePluginTraceSink" />
    /// </summary>
    public class AudioDevicePluginTraceSink
    {
        #region Public Events

        /// <summary>
        /// Defines the <see cref="OnTraceLineHandler" />.
        /// </summary>
        /// <param name="bstrLine">is fired when the audio device plugin has created a trace report.</param>
        public delegate void OnTraceLineHandler(string bstrLine);

        /// <summary>
        /// <see cref="OnTraceLineHandler"/> is fired when the audio device plugin has created a trace report.
        /// </summary>
        public event OnTraceLineHandler? OnTraceLine;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Writes a trace line.
        /// </summary>
        /// <param name="msg">Trace line to be written.</param>
        protected virtual void Trace(string msg)
        {
            // Writes to System.Diagnostics trace and also raises OnTraceLine.
            AudioDeviceTracer.Trace(this.GetType(), msg, AudioDeviceTracer.TraceType.Info, this);
            // The line is formatted a second time, so its timestamp can differ slightly from the
            // one written above.
            string formattedMsg = AudioDeviceTracer.FormatTraceLine(this.GetType(), msg, this);
            this.FireOnTraceLine(formattedMsg);
        }

        /// <summary>
        /// Traces an exception.
        /// </summary>
        /// <param name="ex">Exception to be traced.</param>
        protected virtual void TraceException(Exception ex)
        {
            AudioDeviceTracer.TraceException(ex);
        }

        /// <summary>
        /// Helper to handle any uncatched exceptions.
        /// </summary>
        /// <param name="ex">Exception to be handled.</param>
        protected void HandleGeneralException(Exception ex)
        {
            // Exceptions are always traced at Error level; use the overload below for another
            // level.
            AudioDeviceTracer.TraceException(ex);
        }

        /// <summary>
        /// Helper to handle any uncatched exceptions with a specific trace level.
        /// </summary>
        /// <param name="ex">Exception to be handled.</param>
        /// <param name="traceType">Type of trace.</param>
        protected void HandleGeneralException(Exception ex, AudioDeviceTracer.TraceType traceType)
        {
            AudioDeviceTracer.TraceException(ex, traceType);
        }

        /// <summary>
        /// Fires an an event when the device plugin wants to print a trace message.
        /// </summary>
        /// <param name="msg">Text to be printed.</param>
        protected void FireOnTraceLine(string msg)
        {
            try
            {
                // Subscriber exceptions are traced as Error and never reach the plug-in code. Only
                // the type and message are kept, not the stack.
                if (this.OnTraceLine != null)
                {
                    this.OnTraceLine(msg);
                }
            }
            catch (Exception ex)
            {
                AudioDeviceTracer.Trace(
                    $"Ignoring exception from event sink when firing OnTraceLine. (Exception was {ex.GetType()}, Message: {ex.Message})",
                    AudioDeviceTracer.TraceType.Error);
            }
        }

        #endregion
    }
}
