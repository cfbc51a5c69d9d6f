/*
 * Appends timestamped lines to a UTF-8 log file under AppPaths, serialising writers with a lock
 * and swallowing every exception so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace SolneRen
{
    internal static class Log
    {
        private static readonly object Gate = new object();
        public static string Path { get { return AppPaths.FilePath("poc.log"); } }

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    AppPaths.Ensure();
                    // Past 2 MiB the log is renamed to poc.log.1, replacing any earlier one, so at
                    // most two log files remain.
                    if (File.Exists(Path) && new FileInfo(Path).Length > 2 * 1024 * 1024)
                    {
                        try { File.Move(Path, Path + ".1", true); } catch { }
                    }
                    File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
