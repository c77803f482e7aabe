using System;
using System.IO;
using System.Text;

namespace MihomoLauncher.Services
{
    /// <summary>Журнал DataUser\app.log; сам никогда не бросает исключений.</summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        public static void Info(string message)
        {
            Write("INFO   " + message);
        }

        public static void Error(string where, Exception ex)
        {
            Write("ERROR  " + where + ": " + ex);
        }

        private static void Write(string text)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(VersionInfo.DataUserDir);
                    File.AppendAllText(Path.Combine(VersionInfo.DataUserDir, "app.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n", new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
