using UnityEngine;

namespace ZalveLia.UnityMcp.Editor.Utils
{
	/// <summary>
	/// Centralized logging utility for ZalveLia Unity MCP.
	/// Provides consistent logging across all components with easy prefix filtering.
	/// </summary>
	public static class CustomLogger
    {
        /// <summary>
        /// Standard prefix for all ZalveLia Unity MCP log messages.
        /// </summary>
        private const string LOG_PREFIX = "[ZALVELIA_UNITY_MCP]";

		/// <summary>
		/// Being const, a false value turns every LogDev call into a no-op while still building its
		/// message string.
		/// </summary>
		private const bool DevLogging = false;
		public const bool LogAnalyticsToConsole = false;

		/// <summary>
		/// Logs an informational message with the standard prefix.
		/// </summary>
		/// <param name="message">The message to log</param>
		public static void Log(string message)
        {
            Debug.Log($"{LOG_PREFIX} {message}");
        }

        /// <summary>
        /// Logs a warning message with the standard prefix.
        /// </summary>
        /// <param name="message">The warning message to log</param>
        public static void LogWarning(string message)
        {
            Debug.LogWarning($"{LOG_PREFIX} {message}");
        }

        /// <summary>
        /// Logs an error message with the standard prefix.
        /// </summary>
        /// <param name="message">The error message to log</param>
        public static void LogError(string message)
        {
            Debug.LogError($"{LOG_PREFIX} {message}");
        }


		/// <summary>
		/// Logs a message for debugging purposes with the standard prefix.
		/// </summary>
		/// <param name="message">The message to log</param>
		public static void LogDev(string message)
		{
			if (DevLogging)
			{
				Debug.Log($"{LOG_PREFIX} {message}");
			}
		}

		/// <summary>
		/// Dev warnings and errors are written as plain Debug.Log entries, not as console warnings
		/// or errors.
		/// </summary>
		public static void LogDevWarning(string message)
		{
			if (DevLogging)
			{
				Debug.Log($"{LOG_PREFIX} {message}");
			}
		}

		public static void LogDevError(string message)
		{
			if (DevLogging)
			{
				Debug.Log($"{LOG_PREFIX} {message}");
			}
		}
	}
}
