using System.Text;
using Microsoft.Extensions.Logging;

namespace Agent.Plugins.Postgresql.Common.Extensions
{
    /// <summary>
    /// Class containing extensions for exceptions.
    /// </summary>
    public static class LogExtension
    {
        /// <summary>
        /// Extension to get message text from an exception based on the specified log level.
        /// </summary>
        /// <param name="exception">Exception.</param>
        /// <param name="logLevel">Log level.</param>
        /// <returns>Message text from the exception.</returns>
        public static string GetMessageForLog(this Exception exception, LogLevel logLevel)
        {
            // LogLevel orders Trace below Debug, so only Trace gets the bare message. Debug and
            // higher get the message and stack traces.
            if (logLevel < LogLevel.Debug)
            {
                return exception.Message;
            }

            var stringBuilder = new StringBuilder();

            if (exception == null)
            {
                return string.Empty;
            }

            stringBuilder.AppendLine("Message");
            stringBuilder.AppendLine(exception.Message);
            stringBuilder.AppendLine("StackTrace");
            // StackTrace is null for an exception that was never thrown, and that appends an empty
            // line.
            stringBuilder.AppendLine(exception.StackTrace);

            // Only the first inner exception is included; deeper ones are left out.
            if (exception.InnerException != null)
            {
                stringBuilder.AppendLine("InnerException.Message");
                stringBuilder.AppendLine(exception.InnerException.Message);
                stringBuilder.AppendLine("InnerException.StackTrace");
                stringBuilder.AppendLine(exception.InnerException.StackTrace);
            }

            return stringBuilder.ToString();
        }
    }
}
