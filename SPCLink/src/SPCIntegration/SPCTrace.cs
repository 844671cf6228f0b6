/*
 * Writes debug lines through System.Diagnostics.Trace, so they reach whatever trace listeners are
 * configured, each prefixed with a local timestamp.
 */
using System;
using System.Diagnostics;

namespace SPCIntegration
{
    public static class SPCTrace
    {
        private static string Trace_Date_Now()
        {
            DateTime n = DateTime.Now; // local time
            // The 0# and 00# formats zero-pad, so 7 ms prints as 007, giving dd/MM/yyyy
            // HH:mm:ss.fff.
            return (string.Format("{0,2:0#}", n.Day) + "/" + string.Format("{0,2:0#}", n.Month) + "/" + string.Format("{0,4:000#}", n.Year) + " " +
            string.Format("{0,2:0#}", n.Hour) + ":" + string.Format("{0,2:0#}", n.Minute) + ":" + string.Format("{0,2:0#}", n.Second) + "." +
            string.Format("{0,3:00#}", n.Millisecond));
        }

        public static void TraceDebug(string s)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} {1}", Trace_Date_Now(), s));
        }

    }
}
