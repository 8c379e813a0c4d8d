/*
 * Runs one task that executes a SQL query over a PostgreSQL connection and forwards the rows
 * either as resource events or as metrics. Run drives the whole path: it turns the variables into
 * task parameters, validates them, connects, queries and closes the connection, then dispatches on
 * SendAs to ProcessAsEvents or ProcessAsMetrics. Each of those converts the rows with a processor
 * service and pushes the result through a sender. A shared TaskResult collects counts and timings
 * along the way, so the complete or fail log written at the end reports whatever stages were
 * reached. Mapster maps the same parameters into the option type each service takes.
 */
using System.Diagnostics;
using System.Linq;
using Agent.Plugins.Postgresql.Common;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.RequestDataFlow.Models;
using Agent.Plugins.Postgresql.RequestDataFlow.ServiceOptions;
using Agent.Plugins.Postgresql.RequestDataFlow.Services;
using Mapster;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Extensions;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.RequestDataFlow
{
    public class PluginTaskStrategy : IPluginTaskStrategy
    {
        private readonly IEventLoggerService _eventLogger;
        private readonly ITaskParametersService _taskParametersService;
        private readonly IResourceEventSender _resourceEventSender;
        private readonly IMetricSenderService _metricSenderService;
        private readonly IRawSqlService _sqlService;
        private readonly IEventProcessorService _eventProcessorService;
        private readonly IMetricsProcessorService _metricsProcessorService;

        public PluginTaskStrategy(
            IEventLoggerService eventLogger,
            ITaskParametersService taskParametersService,
            IResourceEventSender resourceEventSender,
            IRawSqlService sqlService,
            IMetricSenderService metricSenderService,
            IEventProcessorService eventProcessorService,
            IMetricsProcessorService metricsProcessorService)
        {
            _eventLogger = eventLogger;
            _taskParametersService = taskParametersService;
            _resourceEventSender = resourceEventSender;
            _sqlService = sqlService;
            _metricSenderService = metricSenderService;
            _eventProcessorService = eventProcessorService;
            _metricsProcessorService = metricsProcessorService;
        }

        /// <summary>
        /// Always returns an empty dictionary, on success and on failure. The outcome is reported
        /// only through the events sent by the event logger, and exceptions thrown inside the try
        /// block do not reach the caller.
        /// </summary>
        public async Task<IDictionary<string, object>> Run(
            IDictionary<string, object> variables,
            IEnumerable<string> securedVariables,
            CancellationToken cancellationToken)
        {
            // Started before the parameters are parsed, so the elapsed time in the complete,
            // exception and fail logs covers the whole task, including validation and connecting.
            var timer = Stopwatch.StartNew();
            var taskParameters = variables.ToObject<TaskParameters>();
            // A fresh identifier is made for each run. It is set before the Adapt calls below, so
            // options mapped afterwards see the same value.
            taskParameters.SyncUuid = Guid.NewGuid();
            // The token travels on the parameters rather than being passed to each service call.
            taskParameters.CancellationToken = cancellationToken;
            var logOptions = taskParameters.Adapt<LogOptions>();
            // Filled in step by step. On failure it holds only what was set before the throw: if
            // event processing fails, the fail log has QueryResponseTime and QueryResultRowCount
            // but no SentEventsCount.
            var taskResult = new TaskResult();

            try
            {
                var logEvent = TaskLogGenerator.GetTaskBegin(logOptions, taskParameters.GetParametersToLog());
                await _eventLogger.SendLog(logOptions, logEvent);

                // Runs after the begin log, so a rejected task still has a start entry, and before
                // connecting, so bad parameters never open a connection.
                await _taskParametersService.ValidateTaskParameters(logOptions, taskParameters, variables);

                var connectionOptions = taskParameters.Adapt<RawSqlConnectionOptions>();
                await using var connection = await _sqlService.Connect(connectionOptions);

                var queryResult = await _sqlService.ExecuteQuery(logOptions, connection, taskParameters.Query);
                taskResult.QueryResponseTime = queryResult.ResponseTime;
                // Count() enumerates Result. The row count is recorded before the SendAs branch,
                // so it also appears in the fail log when processing fails.
                taskResult.QueryResultRowCount = queryResult.Result.Count();

                // The close is logged only on this path; when the query throws, the using
                // declaration disposes the connection instead.
                if (connection is not null)
                {
                    await connection.CloseAsync();
                    await LogConnectionClose(logOptions);
                }

                // The response time metric is pushed before the main data, whatever SendAs is. If
                // this push throws, neither the event branch nor the metric branch runs.
                if (taskParameters.SendQueryResponseTime)
                {
                    await SendQueryResponseTime(taskParameters, queryResult.ResponseTime);
                }

                // An unknown mode throws NotSupportedException, which the general catch below logs
                // as an exception before the fail log is sent.
                switch (taskParameters.SendAs)
                {
                    case SendAsModes.Events:
                        await ProcessAsEvents(taskParameters, queryResult, taskResult);
                        break;

                    case SendAsModes.Metrics:
                        await ProcessAsMetrics(taskParameters, queryResult, taskResult);
                        break;

                    default:
                        throw new NotSupportedException();
                }

                await LogComplete(logOptions, taskResult, timer.Elapsed);
                return new Dictionary<string, object>();
            }
            catch (StepFailedException)
            {
                // do nothing
            }
            catch (Exception ex)
            {
                // StepFailedException skips this log because the failing step has already sent its
                // own exception and fail events, as EventProcessorService does. Every other
                // exception is logged here.
                await LogException(logOptions, ex, timer.Elapsed);
            }

            // Reached only through one of the two catch blocks, because the success path returns
            // earlier.
            await LogFail(logOptions, taskResult, timer.Elapsed);
            return new Dictionary<string, object>();
        }

        private async Task ProcessAsEvents(
            TaskParameters taskParameters,
            ExecuteRawQueryResult queryResult,
            TaskResult taskResult)
        {
            var logOptions = taskParameters.Adapt<LogOptions>();
            var requestData = await _eventProcessorService.Process(logOptions, queryResult);
            var options = taskParameters.Adapt<ResourceEventSenderOptions>();
            await _resourceEventSender.SendResourceEvents(options, requestData);
            // This counts the processor's output, so it is the number of events sent, not the
            // number of rows. Rows that EventProcessorService drops during conversion are not
            // included.
            taskResult.SentEventsCount = requestData.Count();
        }

        private async Task ProcessAsMetrics(
            TaskParameters taskParameters,
            ExecuteRawQueryResult queryResult,
            TaskResult taskResult)
        {
            var processorOptions = taskParameters.Adapt<MetricsProcessorOptions>();
            var metrics = await _metricsProcessorService.CreateMetrics(processorOptions, queryResult);

            var senderOptions = taskParameters.Adapt<MetricsSenderOptions>();
            await _metricSenderService.PushMetrics(senderOptions, metrics);
            // Records the number of metrics the processor created and pushed, which can differ
            // from QueryResultRowCount.
            taskResult.SentMetricsCount = metrics.Count();
        }

        private async Task SendQueryResponseTime(TaskParameters taskParameters, TimeSpan responseTime)
        {
            var processorOptions = taskParameters.Adapt<TimeMetricsProcessorOptions>();
            var metric = await _metricsProcessorService.CreateResponseTimeMetric(processorOptions, responseTime);

            var metricsSenderOptions = taskParameters.Adapt<MetricsSenderOptions>();
            // Sent as a one-element batch through the same sender and sender options as the main
            // metrics.
            await _metricSenderService.PushMetrics(metricsSenderOptions, new[] { metric });
        }

        private async Task LogConnectionClose(LogOptions logOptions)
        {
            var logEvent = new LogEvent(logOptions)
            {
                Level = LogLevel.Debug,
                AdditionalMessages = new Dictionary<string, object> { { "message", "PostreSQL DB connection closed." } }
            };

            await _eventLogger.SendLog(logOptions, logEvent);
        }

        private async Task LogComplete(LogOptions logOptions, TaskResult taskResult, TimeSpan taskTimeElapsed)
        {
            var logEvent = TaskLogGenerator.GetTaskComplete(logOptions, taskResult.ToDictionary(), taskTimeElapsed);
            await _eventLogger.SendLog(logOptions, logEvent);
        }

        private async Task LogException(LogOptions logOptions, Exception ex, TimeSpan taskTimeElapsed)
        {
            // ConsoleSyncLogLevel decides how much of the exception goes into the message.
            var exMessage = ex.GetMessageForLog(logOptions.ConsoleSyncLogLevel);
            var logEvent = TaskLogGenerator.GetTaskException(logOptions, exMessage, taskTimeElapsed);
            await _eventLogger.SendLog(logOptions, logEvent);
        }

        private async Task LogFail(LogOptions logOptions, TaskResult taskResult, TimeSpan taskTimeElapsed)
        {
            var logEvent = TaskLogGenerator.GetTaskFail(logOptions, taskResult.ToDictionary(), taskTimeElapsed);
            await _eventLogger.SendLog(logOptions, logEvent);
        }
    }
}
