using System;
using System.IO;
using System.Text;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Журнал лаунчера: DataUser\logs\launcher.log (рядом UpdateApplier пишет update.log).
    /// Пишется из любых потоков; сбой записи никогда не ломает вызывающего.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        public static string FilePath => Path.Combine(VersionInfo.DataUserDir, "logs", "launcher.log");

        public static void Info(string text) => Write("INFO ", text);

        /// <summary>A problem from the traffic log, kept beside the launcher's own lines.</summary>
        public static void Problem(string text) => Write("PROBL", text);

        public static void Error(string tag, Exception ex) => Write("ERROR", tag + ": " + ex);

        private static void Write(string level, string text)
        {
            try
            {
                // Same line shape and encoding as update.log: UTF-8 without a BOM.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + level + "  " + text + "\r\n";
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
