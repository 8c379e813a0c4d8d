/*
 * Converts the rows of a raw query result into JSON objects for sending as events, one object per
 * row, keyed by the column names of the result schema. The conversion is wrapped in step logs. On
 * success it sends begin and then complete. On failure it sends exception and fail, then throws
 * StepFailedException, so the caller knows the failure is already logged. An error in a single row
 * only drops that row.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Plugins.Postgresql.Common;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Microsoft.Extensions.Logging;
using Agent.Plugins.Postgresql.Common.Services;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Services.Implementation
{
    public class EventProcessorService : IEventProcessorService
    {
        /// <summary>
        /// All step log events from this service are reported under this name.
        /// </summary>
        private const string ProcessStepName = "eventsProcessing";
        private readonly IEventLoggerService _eventLogger;

        public EventProcessorService(IEventLoggerService eventLogger)
        {
            _eventLogger = eventLogger;
        }

        public async Task<IEnumerable<object>> Process(LogOptions options, ExecuteRawQueryResult queryResult)
        {
            var timer = Stopwatch.StartNew();

            try
            {
                await LogBegin(options, ProcessStepName);

                // Materialised once, so every row shares the same column count and names.
                var columns = queryResult.ColumnSchema.ToList();
                // Count() enumerates Result to size the list's capacity before the loop enumerates
                // it again.
                var jsons = new List<JsonObject>(queryResult.Result.Count());

                foreach (var line in queryResult.Result)
                {
                    try
                    {
                        // Columns are matched to values by position. A row with fewer values than
                        // the schema throws here and is dropped by the catch below; extra values
                        // are ignored.
                        var row = line.ToArray();
                        var json = new JsonObject();

                        for (int i = 0; i < columns.Count; i++)
                        {
                            // DBNull and null both become JSON null, so a NULL in column "name"
                            // gives "name": null instead of leaving the key out.
                            var value = row[i] is DBNull || row[i] is null ?
                                null :
                                JsonValue.Create(row[i]);

                            // JsonObject.Add throws on a duplicate key, so when two columns share
                            // a name, every row fails and is skipped.
                            json.Add(columns[i].ColumnName, value);
                        }

                        jsons.Add(json);
                    }
                    catch (Exception ex)
                    {
                        // A failed row is reported only when the console log level is Trace. At
                        // any other level it is skipped without a log entry and the loop
                        // continues.
                        if (options.ConsoleSyncLogLevel is LogLevel.Trace)
                        {
                            await LogTraceException(options, ex, ProcessStepName);
                        }
                    }
                }

                await LogComplete(options, ProcessStepName, timer.Elapsed);

                return jsons;
            }
            catch (Exception ex)
            {
                await LogException(options, ex, ProcessStepName, timer.Elapsed);
            }

            await LogFail(options, ProcessStepName, timer.Elapsed);
            // Thrown after the fail log so that PluginTaskStrategy.Run does not log this failure a
            // second time.
            throw new StepFailedException(ProcessStepName);
        }

        private Task LogBegin(LogOptions options, string stepName)
        {
            var logEvent = StepLogGenerator.GetStepBegin(options, stepName);
            return _eventLogger.SendLog(options, logEvent);
        }

        private Task LogComplete(LogOptions options, string stepName, TimeSpan stepTimeElapsed)
        {
            var logEvent = StepLogGenerator.GetStepComplete(options, stepName, stepTimeElapsed);
            return _eventLogger.SendLog(options, logEvent);
        }

        private Task LogTraceException(LogOptions options, Exception ex, string stepName)
        {
            // Per-row errors use Trace detail, while a failure of the whole step uses Error
            // detail.
            var exMessage = ex.GetMessageForLog(LogLevel.Trace);
            var logEvent = StepLogGenerator.GetStepException(options, stepName, exMessage);
            return _eventLogger.SendLog(options, logEvent);
        }

        private Task LogException(LogOptions options, Exception ex, string stepName, TimeSpan stepTimeElapsed)
        {
            var exMessage = ex.GetMessageForLog(LogLevel.Error);
            var logEvent = StepLogGenerator.GetStepException(options, stepName, exMessage, stepTimeElapsed);
            return _eventLogger.SendLog(options, logEvent);
        }

        private Task LogFail(LogOptions options, string stepName, TimeSpan stepTimeElapsed)
        {
            var logEvent = StepLogGenerator.GetStepFail(options, stepName, stepTimeElapsed, LogLevel.Error);
            return _eventLogger.SendLog(options, logEvent);
        }
    }
}
