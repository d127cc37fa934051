namespace IpPbx.Client.AudioDevices.SDK
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    /// Defines the <see cref="AudioDeviceTracer" />
    /// </summary>
    public static class AudioDeviceTracer
    {
        #region Public Types

        /// <summary>
        /// Defines the <see cref="TraceType" />.
        /// </summary>
        public enum TraceType
        {
            /// <summary>
            /// Defines the Info.
            /// </summary>
            Info,

            /// <summary>
            /// Defines the Warning.
            /// </summary>
            Warning,

            /// <summary>
            /// Defines the Error.
            /// </summary>
            Error
        }

        /// <summary>
        /// Writes an exception in a trace message.
        /// </summary>
        /// <param name="ex">Exception to be traced.</param>
        /// <returns>An array of of type <see cref="string"/> containing a list of exception lines when actually an <see cref="Exception"/> is provided, otherwise <see langword="null"/>.</returns>
        public static string[]? FormatExceptionForTrace(Exception ex)
        {
            return FormatExceptionForTrace(ex, 0);
        }

        /// <summary>
        /// Writes an exception in a trace message.
        /// </summary>
        /// <param name="ex">Exception to be traced.</param>
        /// <param name="indent">Indenation level.</param>
        /// <returns>An array of of type <see cref="string"/> containing a list of exception lines when actually an <see cref="Exception"/> is provided, otherwise <see langword="null"/>.</returns>
        public static string[]? FormatExceptionForTrace(Exception ex, int indent)
        {
            // Null input returns null, and TraceException then writes nothing.
            if (ex is null)
            {
                return null;
            }

            // Three spaces per level; e.g. indent 2 gives 6 spaces, so each inner exception is
            // indented further.
            string indentString = new(' ', indent * 3);

            var formattedException = new List<string>();

            string exMsg = $"*** EXCEPTION ({ex.GetType().Name}): {ex.Message}";
            formattedException.Add(indentString + exMsg);

            // Exceptions that were never thrown have no stack trace, and the section is left out.
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                formattedException.Add(indentString + "-------------------");
                formattedException.Add(indentString + " Stacktrace");
                formattedException.Add(indentString + "-------------------");
                // The stack trace is one entry with its own embedded line breaks; only its first
                // line carries the indent.
                formattedException.Add(indentString + ex.StackTrace);
            }

            if (ex.InnerException != null)
            {
                formattedException.Add(indentString + "-------------------");
                formattedException.Add(indentString + " Inner Exception");
                formattedException.Add(indentString + "-------------------");

                // Recurses one level deeper per inner exception. Only InnerException is followed,
                // so an AggregateException lists only its first inner exception.
                formattedException.AddRange(
                    FormatExceptionForTrace(ex.InnerException, indent + 1)!);
            }

            return formattedException.ToArray();
        }

        /// <summary>
        /// Traces a message.
        /// </summary>
        /// <param name="msg">Message to be written.</param>
        public static void Trace(string msg)
        {
            Trace(msg, TraceType.Info);
        }

        /// <summary>
        /// Traces a message having a specified trace level.
        /// </summary>
        /// <param name="msg">Message to be written.</param>
        /// <param name="traceType">Type/Level of trace message.</param>
        public static void Trace(string msg, TraceType traceType)
        {
            Trace(null, msg, traceType, null);
        }

        /// <summary>
        /// Traces a message having a specified trace level.
        /// </summary>
        /// <param name="sourceType">Source type is the name of class or module the message come from.</param>
        /// <param name="msg">Message to be written.</param>
        /// <param name="traceType">Type/Level of trace message.</param>
        /// <param name="inst">Instance information where the message has been originated from.</param>
        public static void Trace(Type? sourceType, string msg, TraceType traceType, object? inst)
        {
            string traceMsg = FormatTraceLine(sourceType, msg, inst);

            try
            {
                switch (traceType)
                {
                    case TraceType.Info:
                        System.Diagnostics.Trace.TraceInformation(traceMsg);
                        break;

                    case TraceType.Warning:
                        System.Diagnostics.Trace.TraceWarning(traceMsg);
                        break;

                    case TraceType.Error:
                        System.Diagnostics.Trace.TraceError(traceMsg);
                        break;

                    // Covers integer values cast to TraceType that no named member has.
                    default:
                        System.Diagnostics.Trace.TraceInformation(traceMsg);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failing listener never reaches the caller. Debugger.Log only reaches an
                // attached debugger.
                Debugger.Log(0, "Error", $"* (1) TRACE-EXCEPTION: {ex.Message} (Trace-Message was: \"{traceMsg}\"){Environment.NewLine}");
            }
        }

        /// <summary>
        /// Fromats a line of a debug message.
        /// </summary>
        /// <param name="sourceType">Source type is the name of class or module the message come from.</param>
        /// <param name="msg">Message to be written.</param>
        /// <param name="inst">Instance information where the message has been originated from.</param>
        /// <returns>Returns the formated log line message.</returns>
        public static string FormatTraceLine(Type? sourceType, string msg, object? inst)
        {
            // Local time, 24-hour clock, with ten-thousandths of a second after a colon; e.g.
            // "09:05:03:0421".
            string formattedTimestamp = DateTime.Now.ToString("HH:mm:ss:ffff");
            string formattedSourceType = sourceType is null ? string.Empty : string.Format("[{0}] ", sourceType);
            string formattedInst;
            if (inst is not null)
            {
                // RuntimeHelpers.GetHashCode ignores GetHashCode overrides, so the value stays the
                // same for one object regardless of its state. It is not guaranteed unique.
                int instHashCode = RuntimeHelpers.GetHashCode(inst);
                formattedInst = string.Format("(Inst: {0}) ", instHashCode);
            }
            else
            {
                formattedInst = string.Empty;
            }

            // E.g. "09:05:03:0421 (7) [Ns.Type] (Inst: 123456) msg"; the source and instance parts
            // are left out when null.
            return string.Format("{0} ({1}) {2}{3}{4}", formattedTimestamp, Thread.CurrentThread.ManagedThreadId, formattedSourceType, formattedInst, msg);
        }

        /// <summary>
        /// Traces an exception.
        /// </summary>
        /// <param name="ex">Exception to be traced.</param>
        public static void TraceException(Exception ex)
        {
            TraceException(ex, TraceType.Error);
        }

        /// <summary>
        /// Traces an exception having a specified trace level.
        /// </summary>
        /// <param name="ex">Exception to be traced.</param>
        /// <param name="traceType">Type of trace.</param>
        public static void TraceException(Exception ex, TraceType traceType)
        {
            string[]? traceStrings = FormatExceptionForTrace(ex);

            if (traceStrings is null)
            {
                return;
            }

            foreach (string traceString in traceStrings)
            {
                // Every line is traced on its own, so each one gets its own timestamp and thread
                // prefix.
                Trace(traceString, traceType);
            }
        }
        #endregion
    }
}
