using System;

namespace IxneVia.Client.CommonUtils.Logging
{
	public interface ILogger
	{
		void LogInfo(string i_Message);

		void LogWarning(string i_Message);

		void LogError(string i_Message);

		void LogError(string i_Message, Exception i_Exception);

		/// <summary>
		/// Logs the exception in full, with its stack trace and inner exceptions.
		/// </summary>
		void LogErrorEx(string i_Message, Exception i_Exception);

		void LogCritical(string i_Message);
	}
}
