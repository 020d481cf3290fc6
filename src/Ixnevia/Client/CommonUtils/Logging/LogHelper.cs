/*
 * Keeps a single static FileLogger that InitLogger creates and GetLogger hands out. Each log call
 * opens the file, appends one timestamped line and closes it again, under a lock on that logger,
 * so threads in this process never interleave their lines. Calling InitLogger again replaces the
 * logger, and later calls write to the new file.
 */
using System;
using System.IO;

namespace IxneVia.Client.CommonUtils.Logging
{
	/// <summary>
	/// Holds the process's one file logger. GetLogger throws until InitLogger has run.
	/// </summary>
	public static class LogHelper
	{
		private static ILogger s_Logger;

		/// <summary>
		/// Creates the folder and appends from then on to &lt;folder&gt;/&lt;name&gt;.log.
		/// </summary>
		public static void InitLogger(string i_Folder, string i_Name)
		{
			Directory.CreateDirectory(i_Folder);
			s_Logger = new FileLogger(Path.Combine(i_Folder, i_Name + ".log"));
		}

		public static ILogger GetLogger()
		{
			if (s_Logger == null)
			{
				throw new InvalidOperationException("The logger is not initialized.");
			}

			return s_Logger;
		}

		private class FileLogger : ILogger
		{
			private readonly string m_Path;

			public FileLogger(string i_Path)
			{
				m_Path = i_Path;
			}

			public void LogInfo(string i_Message) => Write("INFO", i_Message);

			public void LogWarning(string i_Message) => Write("WARN", i_Message);

			public void LogError(string i_Message) => Write("ERROR", i_Message);

			/// <summary>
			/// Adds only the exception's Message, placed right after i_Message, whereas LogErrorEx
			/// writes the exception's whole ToString after ": ".
			/// </summary>
			public void LogError(string i_Message, Exception i_Exception) => Write("ERROR", i_Message + i_Exception.Message);

			public void LogErrorEx(string i_Message, Exception i_Exception) => Write("ERROR", i_Message + ": " + i_Exception);

			public void LogCritical(string i_Message) => Write("CRITICAL", i_Message);

			private void Write(string i_Level, string i_Message)
			{
				lock (this)
				{
					// Each line is local time, the level and the message, e.g. "yyyy-MM-dd
					// HH:mm:ss.fff ERROR text".
					File.AppendAllText(m_Path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, i_Level, i_Message, Environment.NewLine));
				}
			}
		}
	}
}
