/*
 * Appends one line per message, with timestamp and type first, to one log file per local day. The
 * file sits in the folder built from Config.LogPath and Config.LogFolderName, which is created as
 * needed.
 */
using MSMQEmailService_Belverex.Utility;
using System;
using System.IO;

namespace FileLogger
{
    public enum MessageType
    {
        Info,
        Event,
        Warning,
        Error
    }

    /// <summary>
    /// Appends each message, with its time and type, to the day's log file under logPath and logFolderName
    /// </summary>
    public class FileLogger
    {
        public static readonly FileLogger SingleInstance = new FileLogger();
        private readonly object fileLock = new object();

        public void LogMessage(string message, MessageType messageType)
        {
            bool isLogging;
            // A missing or unparsable setting disables logging just as "false" does.
            if (!bool.TryParse(Config.Islogging, out isLogging) || !isLogging)
                return;

            string folder = Path.Combine(Config.LogPath, Config.LogFolderName);
            // Callers that share SingleInstance write one at a time, so their lines don't
            // interleave.
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "Log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + messageType + "] " + message + Environment.NewLine);
            }
        }
    }
}
