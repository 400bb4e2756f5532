using System;
using System.Collections.Generic;
using System.IO;

namespace DocumentGeneration
{
    internal class Q_DocumentLog
    {
    }

    /// <summary>
    /// A log class for storing and managing document log messages.
    /// </summary>
    public class LanvovoDocumentLog
    {
        // Property for log messages
        public List<string> LogMessages { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LanvovoDocumentLog"/> class.
        /// </summary>
        public LanvovoDocumentLog()
        {
            LogMessages = new List<string>();
        }

        /// <summary>
        /// Converts a <see cref="LanvovoLogMessageType"/> enum to a string representation.
        /// </summary>
        /// <param name="messageType">The log message type.</param>
        /// <returns>The string representation of the log message type.</returns>
        private string LogMessageTypeToString(LanvovoLogMessageType messageType)
        {
            switch (messageType)
            {
                case LanvovoLogMessageType.Undefined:
                    return "UNDEFINED";
                case LanvovoLogMessageType.Info:
                    return "INFO";
                case LanvovoLogMessageType.Error:
                    return "ERROR";
                case LanvovoLogMessageType.Warning:
                    return "WARNING";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Adds a log message to the log with a specified log message type.
        /// </summary>
        /// <param name="messageType">The type of the log message.</param>
        /// <param name="message">The content of the log message.</param>
        /// <exception cref="ArgumentException">Thrown when the message is null or whitespace.</exception>
        public void LogMessage(LanvovoLogMessageType messageType, string message)
        {
            // An empty or whitespace message throws instead of being ignored, so every caller must
            // pass text.
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentException("Log message cannot be null or whitespace.", nameof(message));
            }

            string messageTypeString = LogMessageTypeToString(messageType);
            // The timestamp uses local time and a fixed day-month-year pattern, independent of the
            // thread culture set by the localizer.
            string formattedMessage = $"[{DateTime.Now:dd-MM-yyyy HH:mm:ss}] {messageTypeString}: {message}";
            LogMessages.Add(formattedMessage);
        }

        /// <summary>
        /// Clears all log messages.
        /// </summary>
        public void ClearLog()
        {
            LogMessages.Clear();
        }

        /// <summary>
        /// Retrieves all log messages.
        /// </summary>
        /// <returns>An enumerable collection of log messages.</returns>
        public IEnumerable<string> GetLogMessages()
        {
            // Returns a copy, so callers can enumerate it while new messages are still being
            // added.
            return new List<string>(LogMessages);
        }

        /// <summary>
        /// Saves all log messages to a specified file.
        /// </summary>
        /// <param name="filePath">The path to the file where log messages will be saved.</param>
        /// <exception cref="ArgumentException">Thrown when the file path is null or whitespace.</exception>
        public void SaveLogToFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be null or whitespace.", nameof(filePath));
            }

            // Overwrites any existing file at the path rather than appending to it.
            File.WriteAllLines(filePath, LogMessages);
        }
    }
}
