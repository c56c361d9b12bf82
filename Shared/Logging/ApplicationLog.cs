using System;
using System.Diagnostics;

namespace Oblatix.CyveTor.Shared.Logging
{
    /// <summary>The application's log, written to the trace listeners.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Trace.TraceError(exception.ToString());

        public static void WriteInfo(string message) => Trace.TraceInformation(message);
    }
}
