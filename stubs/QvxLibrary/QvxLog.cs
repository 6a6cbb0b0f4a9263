// Stand-in for Qlik's QVX SDK (QlikView.Qvx.QvxLibrary): the log, written to standard error so that
// standard output carries the replies to the host only.
using System;

namespace QlikView.Qvx.QvxLibrary
{
    public enum QvxLogFacility { Application }
    public enum QvxLogSeverity { Debug, Info, Notice, Warning, Error }

    public static class QvxLog
    {
        private static bool debugLog;

        public static void SetLogLevels(bool traceLog, bool debugLog)
        {
            QvxLog.debugLog = debugLog;
        }

        public static void Log(QvxLogFacility facility, QvxLogSeverity severity, string message)
        {
            if (severity != QvxLogSeverity.Debug || debugLog)
            {
                Console.Error.WriteLine(severity + ": " + message);
            }
        }
    }
}
