/*
 * Appends timestamped lines tagged DEBUG or ERROR to eplot.log in the application folder. Writes
 * are serialised through a per-instance lock, and any failure to write is ignored.
 */
using System;
using System.IO;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 日志，追加写入插件目录下的 eplot.log
    /// </summary>
    public class Logger
    {
        private readonly object locker = new object();

        public string LogFilePath => Path.Combine(Config.ApplicationPath, "eplot.log");

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            try
            {
                // The lock only orders callers that share this instance, such as the Singleton
                // one.
                lock (locker)
                {
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 日志失败不影响业务
            }
        }
    }
}
