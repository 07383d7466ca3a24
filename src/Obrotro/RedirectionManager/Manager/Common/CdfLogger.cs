/*
 * Formats each message with the invariant culture and writes it as one trace line under the
 * category EntryExit, Message or Error, depending on which public method was called; output goes
 * to whatever Trace listeners are configured.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// Writes the library's trace lines through System.Diagnostics.Trace, one category each.
    /// </summary>
    public static class CdfLogger
    {
        public static void TraceEntryExitLog(string format, params object[] args)
        {
            Write("EntryExit", format, args);
        }

        public static void TraceMessage(string format, params object[] args)
        {
            Write("Message", format, args);
        }

        public static void TraceError(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        static void Write(string category, string format, object[] args)
        {
            // String.Format throws FormatException when a placeholder has no matching argument,
            // for example {1} with only one argument.
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, format, args), category);
        }
    }
}
