/*
 * Writes timestamped log lines from any thread to one destination chosen at run time: a log.txt
 * file in the current directory, the Windows event log under SourceForEventViewer, the console,
 * the trace output, or nowhere. The lock makes concurrent writers take turns, so file appends and
 * event-log entries do not interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CysaVik
{
    class Logger
    {
        static object Sync;
        static LogDestination FDestination;
        public static string SourceForEventViewer;

        static Logger()
        {
            SourceForEventViewer = "";
            Sync = new object();
            // The event log is the default; Program switches to File when run interactively or
            // under a debugger, and the service turns logging off if its event source cannot be
            // registered.
            FDestination = LogDestination.EventViewer;
        }

        public static void DoLog(string AModule, string AMessage)
        {
            string stamp = string.Format("[{0}] {1} {2}", DateTime.Now.ToString("yyyy.MM.dd HH:mm.ss.fff"), AModule, AMessage);
            lock (Sync) // Thread safety
            {
                switch (FDestination)
                {
                    case LogDestination.File:
                        File.AppendAllText("log.txt", stamp + Environment.NewLine);
                        break;
                    case LogDestination.EventViewer:
                        EventLog.WriteEntry(SourceForEventViewer, stamp);
                        break;
                    case LogDestination.Console:
                        Console.WriteLine(stamp);
                        break;
                    case LogDestination.Debug:
                        // Trace, unlike Debug, is compiled into every build; both write to the
                        // debug output.
                        Trace.WriteLine(stamp);
                        break;
                    // None, and any other value, drops the message.
                    default:
                        break;
                }
            }
        }

        public static LogDestination Destination
        {
            get
            {
                return FDestination;
            }
            set
            {
                FDestination = value;
            }
        }
    }
}
