using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Microsoft.Extensions.Logging;

namespace Agent.Plugins.Postgresql.Common.LogGenerators
{
    /// <summary>
    /// Class for logging task execution steps.
    /// </summary>
    public static class StepLogGenerator
    {
        /// <summary>
        /// Generates a log event indicating the commencement of a step.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="stepName">Name of the step.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetStepBegin(LogOptions options, string stepName)
        {
            // Step begin and completion are logged at Debug, below the Information level of task
            // events. The state enum is written as camel-case text, so Begin serializes as
            // "begin".
            return new LogEvent(options)
            {
                Level = LogLevel.Debug,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", TaskStepState.Begin },
                    { "stepName", stepName }
                }
            };
        }

        /// <summary>
        /// Generates a log event indicating the successful completion of a step.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="stepName">Name of the step.</param>
        /// <param name="stepTimeElapsed">Optional duration of step execution.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetStepComplete(LogOptions options, string stepName, TimeSpan? stepTimeElapsed = null)
        {
            var logEvent = new LogEvent(options)
            {
                Level = LogLevel.Debug,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", TaskStepState.End },
                    { "stepName", stepName }
                }
            };
            // Elapsed time is written only when given, as fractional milliseconds: 1.5 seconds
            // gives 1500.
            if (stepTimeElapsed != null)
            {
                logEvent.AdditionalMessages.Add("stepTimeElapsedMs", stepTimeElapsed.Value.TotalMilliseconds);
            }

            return logEvent;
        }

        /// <summary>
        /// Generates a log event indicating that step execution failed.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="stepName">Name of the step.</param>
        /// <param name="stepTimeElapsed">Optional duration of step execution.</param>
        /// <param name="logLevel">Optional log level.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetStepFail(LogOptions options, string stepName, TimeSpan? stepTimeElapsed = null, LogLevel logLevel = LogLevel.Error)
        {
            // A failure carries the same End state as a completion. Only the level tells them
            // apart, and it is Error unless the caller passes another.
            var logEvent = new LogEvent(options)
            {
                Level = logLevel,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", TaskStepState.End },
                    { "stepName", stepName }
                }
            };
            if (stepTimeElapsed != null)
            {
                logEvent.AdditionalMessages.Add("stepTimeElapsedMs", stepTimeElapsed.Value.TotalMilliseconds);
            }

            return logEvent;
        }

        /// <summary>
        /// Generates a log event indicating that an exception occurred during step execution.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="stepName">Name of the step.</param>
        /// <param name="exceptionMessage">Exception message.</param>
        /// <param name="stepTimeElapsed">Optional duration of step execution.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetStepException(LogOptions options, string stepName, string exceptionMessage, TimeSpan? stepTimeElapsed = null)
        {
            // The exception text takes the message slot, so this event carries no step state.
            var logEvent = new LogEvent(options)
            {
                Level = LogLevel.Error,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", exceptionMessage },
                    { "stepName", stepName }
                }
            };
            if (stepTimeElapsed != null)
            {
                logEvent.AdditionalMessages.Add("stepTimeElapsedMs", stepTimeElapsed.Value.TotalMilliseconds);
            }

            return logEvent;
        }
    }
}
