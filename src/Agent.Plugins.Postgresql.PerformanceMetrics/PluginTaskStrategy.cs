/*
 * Runs one collection task. It reads and validates the parameters, connects to PostgreSQL under a
 * scrape timeout, and asks the factory for a strategy for each requested metric name to gather
 * their series. It then closes the connection, pushes the series through the sender service and
 * logs the outcome. A failed connection is not fatal, because strategies receive a null connection
 * instead. Each strategy's GetMetrics handles its own errors, so one bad metric does not stop the
 * others. Run always returns an empty dictionary, so success or failure shows only in the task log
 * events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Plugins.Postgresql.Common;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;
using Agent.Plugins.Postgresql.PerformanceMetrics.Services;
using Mapster;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Extensions;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics
{
    /// <summary>
    /// Стратегия для выполнения логики плагина Postgresql.PerformanceMetrics.
    /// </summary>
    public class PluginTaskStrategy : IPluginTaskStrategy
    {
        private readonly IEventLoggerService _eventLogger;
        private readonly ITaskParametersService _taskParametersService;
        private readonly IMetricStrategyFactory _metricStrategyFactory;
        private readonly IMetricSenderService _metricSenderService;
        private readonly IRawSqlService _sqlService;

        /// <summary> Конструктор. </summary>
        public PluginTaskStrategy(
            IEventLoggerService eventLogger,
            ITaskParametersService taskParametersService,
            IMetricSenderService metricSenderService,
            IMetricStrategyFactory metricStrategyFactory,
            IRawSqlService sqlService)
        {
            _eventLogger = eventLogger;
            _taskParametersService = taskParametersService;
            _metricSenderService = metricSenderService;
            _metricStrategyFactory = metricStrategyFactory;
            _sqlService = sqlService;
        }

        /// <inheritdoc />
        public async Task<IDictionary<string, object>> Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables,
            CancellationToken cancellationToken)
        {
            Stopwatch timer = Stopwatch.StartNew();

            // These are set before the Adapt calls below, which copy same-named properties from
            // taskParameters into the option objects.
            TaskParameters taskParameters = variables.ToObject<TaskParameters>();
            taskParameters.SyncUuid = Guid.NewGuid();
            taskParameters.CancellationToken = cancellationToken;

            LogOptions logOptions = taskParameters.Adapt<LogOptions>();

            TaskResult taskResult = new();

            try
            {
                LogEvent logEvent = TaskLogGenerator.GetTaskBegin(logOptions, taskParameters.GetParametersToLog());
                await _eventLogger.SendLog(logOptions, logEvent);

                await _taskParametersService.ValidateTaskParameters(logOptions, taskParameters, variables);

                // The same timeout token goes into both the connection options and the strategy
                // options, so connecting and querying share one time budget.
                var scapeTimeoutCancellationToken = GetScapeTimeoutCancellationToken(taskParameters);

                RawSqlConnectionOptions connectionOption = taskParameters.Adapt<RawSqlConnectionOptions>();
                connectionOption.CancellationToken = scapeTimeoutCancellationToken;

                NpgsqlConnection? connection = null;

                #region Попытка подключиться к базе

                // Any connect exception is swallowed here and leaves connection null. Each
                // strategy then decides what to do without one; the database size strategy returns
                // no series.
                try
                {
                    connection = await _sqlService.Connect(connectionOption);
                }
                catch (Exception)
                {
                    // ignored
                }

                #endregion

                MetricStrategyOptions metricStrategyOptions = taskParameters.Adapt<MetricStrategyOptions>();
                metricStrategyOptions.CancellationToken = scapeTimeoutCancellationToken;

                var metrics = new List<TimeSeries>();

                // Strategies run one after another on the same connection. A repeated name is
                // collected and sent twice, since the list is not de-duplicated.
                foreach (string metricName in taskParameters.Metrics!)
                {
                    MetricStrategyBase metricStrategy = _metricStrategyFactory.CreateMetricStrategy(metricName);

                    metrics.AddRange(await metricStrategy.GetMetrics(metricStrategyOptions, _sqlService, connection));
                }

                #region Закрытие соединения

                // Closed after every strategy has finished and before sending, so the push to the
                // sender does not hold a database connection.
                if (connection != null)
                {
                    await connection.CloseAsync();
                    await LogConnectionClose(logOptions);
                }

                #endregion

                #region Отправка

                await SendMetrics(taskParameters, metrics, taskResult);

                #endregion

                #region Обработка результата работы

                // Reached only if sending did not throw, so SentMetricCount is set by now.
                await LogComplete(logOptions, taskResult, timer.Elapsed);

                #endregion

                return new Dictionary<string, object>();
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (StepFailedException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions get an exception event. Cancellations and
                // StepFailedException skip it and go straight to the fail event below.
                await LogException(logOptions, ex, timer.Elapsed);
            }

            // SentMetricCount is null here if the failure came before or during PushMetrics,
            // because it is updated only after a successful push.
            await LogFail(logOptions, taskResult, timer.Elapsed);

            return new Dictionary<string, object>();
        }

        private async Task SendMetrics(TaskParameters taskParameters, IEnumerable<TimeSeries> metrics, TaskResult taskResult)
        {
            #region Подготовка Options

            var options = taskParameters.Adapt<MetricsSenderOptions>();

            #endregion

            await _metricSenderService.PushMetrics(options, metrics);

            // Counts time series, not samples: 12 series with one sample each add 12. When the
            // value is still null, the ?? makes the first send store the plain count.
            taskResult.SentMetricCount = (taskResult.SentMetricCount ?? 0) + metrics.Count();
        }

        /// <summary>
        /// If ScrapeTimeout gives no value from ToTimeSpan, the task's own token is returned.
        /// Otherwise a new source cancels its token once that span has passed from this call, and
        /// this token is separate from the task's token.
        /// </summary>
        private static CancellationToken GetScapeTimeoutCancellationToken(TaskParameters taskParameters)
        {
            TimeSpan? scrapeTimeOut = taskParameters.ScrapeTimeout.ToTimeSpan();

            if (scrapeTimeOut == null)
            {
                return taskParameters.CancellationToken;
            }

            var cancellationTokenSource = new CancellationTokenSource(scrapeTimeOut.Value);

            return cancellationTokenSource.Token;
        }

        #region Логирование

        /// <summary>
        /// Логирование закрытия соединения с БД.
        /// </summary>
        private async Task LogConnectionClose(LogOptions logOptions)
        {
            // A Debug-level event built directly instead of through TaskLogGenerator, carrying one
            // fixed message.
            LogEvent logEvent = new(logOptions)
            {
                Level = LogLevel.Debug,
                AdditionalMessages = new Dictionary<string, object>
                {
                    { "message", "PostreSQL DB connection closed." }
                }
            };

            await _eventLogger.SendLog(logOptions, logEvent);
        }

        /// <summary>
        /// Логирование успешного окончания.
        /// </summary>
        private async Task LogComplete(LogOptions logOptions, TaskResult taskResult, TimeSpan taskTimeElapsed)
        {
            LogEvent logEvent = TaskLogGenerator.GetTaskComplete(
                logOptions,
                taskResult.ToDictionary(),
                taskTimeElapsed);

            await _eventLogger.SendLog(logOptions, logEvent);
        }

        /// <summary>
        /// Логирование исключения.
        /// </summary>
        private async Task LogException(LogOptions logOptions, Exception ex, TimeSpan taskTimeElapsed)
        {
            // How much detail the message has depends on the configured console log level, while
            // the strategies pass fixed levels.
            string errorMasage = ex.GetMessageForLog(logOptions.ConsoleSyncLogLevel);

            LogEvent logEvent = TaskLogGenerator.GetTaskException(logOptions, errorMasage, taskTimeElapsed);

            await _eventLogger.SendLog(logOptions, logEvent);
        }

        /// <summary>
        /// Логирование провальгого выполнения.
        /// </summary>
        private async Task LogFail(LogOptions logOptions, TaskResult taskResult, TimeSpan taskTimeElapsed)
        {
            LogEvent logEvent = TaskLogGenerator.GetTaskFail(
                logOptions,
                taskResult.ToDictionary(),
                taskTimeElapsed);

            await _eventLogger.SendLog(logOptions, logEvent);
        }

        #endregion
    }
}
