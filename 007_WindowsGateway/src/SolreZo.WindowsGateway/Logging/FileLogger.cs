using System;
using System.IO;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Appends log lines to a text file, filtered by the log level of the gateway settings.
    /// </summary>
    public class FileLogger : Logger
    {
        private readonly object _lock = new object();

        public string FilePath { get; }

        public FileLogger(string filePath)
        {
            FilePath = filePath;
        }

        public override void Log(string message, LogLevel level)
        {
            if (!IsEnabled(level))
                return;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(FilePath, line);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
