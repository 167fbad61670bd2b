using System;
using System.IO;

namespace DiskFerretCore
{
    /// <summary>
    /// Writes each line, stamped with the time and level, to the console and to DiskFerret.log
    /// beside the executable (under a service host the console goes nowhere).
    /// </summary>
    public static class Log
    {
        static readonly object lock_ = new object();
        static readonly string path_ = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "DiskFerret.log");

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Debug(string msg) { Write("DEBUG", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }
        public static void Exception(Exception ex) { Write("ERROR", ex.ToString()); }

        static void Write(string level, string msg)
        {
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, msg);
            lock (lock_)
            {
                Console.WriteLine(line);
                File.AppendAllText(path_, line + Environment.NewLine);
            }
        }
    }
}
