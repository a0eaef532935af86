/*
 * Appends timestamped lines to one log file set through static properties, keeping only messages
 * whose level passes the configured threshold. In Overwrite mode the first written message
 * truncates the file and the mode then switches to Append, so a run starts a fresh log but keeps
 * all of its own lines. Each message opens, writes and closes the file.
 */
using System;
using System.IO;
using System.Text;

namespace MitaNix.PeopleMinder.Helper
{

	public class LoggingHelper
	{
		private static string _logFile;
		/// <summary>
		/// Defaults to Info. A message is written only when its level's enum value is at or below
		/// this one.
		/// </summary>
		private static LoggingLevel _loggingLevel = LoggingLevel.Info;
		private static LoggingMode _loggingMode;

		public static string LogFile
		{
			get { return _logFile; }
			set { _logFile = value; }
		}

		public static LoggingLevel LoggingLevel
		{
			get { return _loggingLevel; }
			set { _loggingLevel = value; }
		}

		public static LoggingMode LoggingMode
		{
			get { return _loggingMode; }
			set { _loggingMode = value; }
		}

		public static void WriteMessage(string message, LoggingLevel loggingLevel)
		{
			if ((message != null)
				&& message.Length > 0
				&& loggingLevel <= LoggingLevel)
			{
				FileStream fileStream = null;

				// determine the open mode
				if (LoggingMode == LoggingMode.Overwrite)
				{
					fileStream = File.Open(_logFile, FileMode.Create, FileAccess.Write);
					LoggingMode = LoggingMode.Append;
				}
				else
				{
					fileStream = File.Open(_logFile, FileMode.Append, FileAccess.Write);
				}

				// get immediate std out as byte array
				byte[] bytes = new ASCIIEncoding().GetBytes(
					String.Format("{0}:{1}\r\n"
					, DateTime.Now.ToString("yyyyMMddHHmmss")
					, message)
					);

				// Lines have the form "yyyyMMddHHmmss:message" followed by CRLF. ASCII encoding
				// writes '?' for non-ASCII characters. _logFile must be set before the first
				// message that passes the level check, or File.Open throws.
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Close();
			}
		}
	}
}
