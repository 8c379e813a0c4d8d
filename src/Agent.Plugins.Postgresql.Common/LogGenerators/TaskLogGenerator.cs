using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Microsoft.Extensions.Logging;

namespace Agent.Plugins.Postgresql.Common.LogGenerators
{
    /// <summary>
    /// Class for logging tasks.
    /// </summary>
    public static class TaskLogGenerator
    {
        /// <summary>
        /// Generates a log event indicating the commencement of task execution.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="parametersToLog">Optional parameters to be logged.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetTaskBegin(
            LogOptions options,
            IDictionary<string, object>? parametersToLog = null)
        {
            // Task events use Information, one level above the Debug step events.
            var logEvent = new LogEvent(options)
            {
                Level = LogLevel.Information,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", TaskStepState.Begin }
                }
            };

            // Parameters are merged into the same dictionary with Add, so a parameter named
            // "message" throws ArgumentException instead of replacing the state.
            if (parametersToLog != null)
            {
                foreach (var pair in parametersToLog)
                {
                    logEvent.AdditionalMessages.Add(pair.Key, pair.Value);
                }
            }

            return logEvent;
        }

        /// <summary>
        /// Generates a log event indicating the successful completion of task execution.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="taskResults">Optional task execution results.</param>
        /// <param name="taskTimeElapsed">Optional duration of script execution.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetTaskComplete(
            LogOptions options,
            IDictionary<string, object>? taskResults = null,
            TimeSpan? taskTimeElapsed = null)
        {
            var logEvent = new LogEvent(options)
            {
                Level = LogLevel.Information,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", TaskStepState.End }
                }
            };

            // The elapsed key is added before the results, so a result named "scriptTimeElapsedMs"
            // or "message" makes Add throw rather than overwrite it.
            if (taskTimeElapsed != null)
            {
                logEvent.AdditionalMessages.Add("scriptTimeElapsedMs", taskTimeElapsed.Value.TotalMilliseconds);
            }

            if (taskResults != null && taskResults.Any())
            {
                foreach (var pair in taskResults)
                {
                    logEvent.AdditionalMessages.Add(pair);
                }
            }

            return logEvent;
        }

        /// <summary>
        /// Generates a log event indicating that task execution failed.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="taskResults">Optional task execution results.</param>
        /// <param name="taskTimeElapsed">Optional duration of script execution.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetTaskFail(
            LogOptions options,
            IDictionary<string, object>? taskResults = null,
            TimeSpan? taskTimeElapsed = null)
        {
            // A failure keeps the End state of a completion. The Error level is what marks it as
            // failed.
            var logEvent = new LogEvent(options)
            {
                Level = LogLevel.Error,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", TaskStepState.End }
                }
            };

            if (taskTimeElapsed != null)
            {
                logEvent.AdditionalMessages.Add("scriptTimeElapsedMs", taskTimeElapsed.Value.TotalMilliseconds);
            }

            if (taskResults != null && taskResults.Any())
            {
                foreach (var pair in taskResults)
                {
                    logEvent.AdditionalMessages.Add(pair);
                }
            }

            return logEvent;
        }

        /// <summary>
        /// Generates a log event indicating that an exception occurred during task execution.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="exceptionMessage">Exception message.</param>
        /// <param name="taskTimeElapsed">Optional duration of script execution.</param>
        /// <returns>Completed log event.</returns>
        public static LogEvent GetTaskException(
            LogOptions options,
            string exceptionMessage,
            TimeSpan? taskTimeElapsed = null)
        {
            // The exception text fills the message slot instead of a task state. Elapsed time uses
            // the task key "scriptTimeElapsedMs", not the step key.
            var logEvent = new LogEvent(options)
            {
                Level = LogLevel.Error,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", exceptionMessage }
                }
            };

            if (taskTimeElapsed != null)
            {
                logEvent.AdditionalMessages.Add("scriptTimeElapsedMs", taskTimeElapsed.Value.TotalMilliseconds);
            }

            return logEvent;
        }
    }
}
