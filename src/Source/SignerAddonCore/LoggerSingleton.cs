/*
 * Appends timestamped lines to one log file in the system temp folder through a single shared
 * instance; LogException writes the exception's full ToString text.
 */
using System;
using System.IO;

namespace SignerAddonCore
{
    public class LoggerSingleton
    {
        public static LoggerSingleton Instance { get; } = new LoggerSingleton();

        private readonly string path = Path.Combine(Path.GetTempPath(), "SignerAddonCore.log");

        private LoggerSingleton()
        {
        }

        public void LogMessage(string message)
        {
            // Each call reopens the file and creates it on first use.
            File.AppendAllText(path, DateTime.Now + " " + message + Environment.NewLine);
        }

        public void LogException(Exception exception)
        {
            LogMessage(exception.ToString());
        }
    }
}
