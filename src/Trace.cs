using System;

namespace Updater
{
    /// <summary>
    /// The updater's log. Each call writes one line to System.Diagnostics.Trace, whose listeners
    /// come from App.config.
    /// </summary>
    static class Trace
    {
        public static void Write(string format, params object[] args)
        {
            // A finished message (an exception, a hex dump) may hold braces, so it is only
            // formatted when there is something to put into it.
            string message = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
