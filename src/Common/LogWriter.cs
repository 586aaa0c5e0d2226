using System;
using System.IO;

namespace CalvaBex.Common
{
    /// <summary>
    /// Appends timestamped lines to LanmeVex.log in the program's data folder. Several threads
    /// write, so each line is written under a lock; a failed write is dropped.
    /// </summary>
    public static class LogWriter
    {
        static readonly object fileLock = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        static void Write(string level, string message)
        {
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(StorageFactory.DataFolder);
                    File.AppendAllText(Path.Combine(StorageFactory.DataFolder, "LanmeVex.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
