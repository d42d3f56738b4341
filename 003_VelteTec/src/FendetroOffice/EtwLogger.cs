/*
 * Sends the add-in's log lines to one EventSource named Fendetro-Office, with event ids 1 to 4
 * mapped to Verbose, Informational, Warning and Error. Callers use the static LogX helpers. Each
 * helper checks IsEnabled at its level before formatting, so a disabled level costs no
 * string.Format, and then writes through the shared instance's event method.
 */
using System;
using System.Diagnostics.Tracing;
using System.Globalization;

namespace FendetroOffice
{
    /// <summary>The Office add-ins' log, written to an EventSource (ETW on Windows).</summary>
    [EventSource(Name = "Fendetro-Office")]
    public sealed class EtwLogger : EventSource
    {
        /// <summary>
        /// The single instance for the process; every static helper writes through it.
        /// </summary>
        private static readonly EtwLogger Log = new EtwLogger();

        [Event(1, Level = EventLevel.Verbose)]
        public void Debug(string message) => WriteEvent(1, message);

        [Event(2, Level = EventLevel.Informational)]
        public void Info(string message) => WriteEvent(2, message);

        [Event(3, Level = EventLevel.Warning)]
        public void Warn(string message) => WriteEvent(3, message);

        [Event(4, Level = EventLevel.Error)]
        public void Error(string message) => WriteEvent(4, message);

        public static void LogDebug(string format, params object[] args)
        {
            if (Log.IsEnabled(EventLevel.Verbose, EventKeywords.All)) Log.Debug(Format(format, args));
        }

        public static void LogInfo(string format, params object[] args)
        {
            if (Log.IsEnabled(EventLevel.Informational, EventKeywords.All)) Log.Info(Format(format, args));
        }

        public static void LogWarn(string format, params object[] args)
        {
            if (Log.IsEnabled(EventLevel.Warning, EventKeywords.All)) Log.Warn(Format(format, args));
        }

        public static void LogError(string format, params object[] args)
        {
            if (Log.IsEnabled(EventLevel.Error, EventKeywords.All)) Log.Error(Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            try
            {
                // With no arguments the format is returned as it is, so braces in a plain message
                // are never parsed. A malformed format, such as "{1}" with one argument, falls
                // back to the raw text instead of throwing from a log call.
                return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }
    }
}
