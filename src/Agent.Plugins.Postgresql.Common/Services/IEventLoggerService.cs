/*
 * Contract for delivering a single log event using the given logger options.
 */
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.Common.Services
{
    public interface IEventLoggerService
    {
        /// <summary>
        /// Method for sending logs.
        /// </summary>
        Task SendLog(LogOptions options, LogEvent logEvent);
    }
}
