/*
 * Forwards each message to LogUpdate subscribers with a CRLF ending while logOn is true; Reset
 * restarts the shared stopwatch.
 */
using System.Diagnostics;

namespace Gold_Manager
{
    public static class Logs
    {
        private static Stopwatch sw = new Stopwatch();
        public static bool logOn = true;

        public delegate void LogUpd(string tmp);
        public static event LogUpd LogUpdate;

        public static void Reset()
        {
            sw.Restart();
        }
        public static void Log(string s)
        {
            if (logOn)
                LogUpdate(s + "\r\n");
        }
    }
}
