using System;
using System.IO;

namespace CommonFunc
{
    /// <summary>
    /// Writes one timestamped line per call to the day's log file beside the program
    /// (log/yyyyMMdd.log) and to the console.
    /// </summary>
    public class Logger
    {
        private static readonly object fileLock = new object();

        public void Log(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message;
            Console.WriteLine(line);
            lock (fileLock)
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
            }
        }
    }
}
