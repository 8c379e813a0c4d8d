/*
 * Turns query results and a measured query duration into Prometheus TimeSeries, wrapping each
 * build in step logging sent through IEventLoggerService. Both public methods start a stopwatch,
 * log a begin event, run their core method and log completion with the elapsed time. On any
 * exception they log it, log a step failure and throw StepFailedException. CreateMetrics first
 * checks the value column when there are several columns, then makes one series per row with the
 * chosen columns and fixed labels as labels.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Agent.Plugins.Postgresql.Common;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.RequestDataFlow.Configuration;
using Agent.Plugins.Postgresql.RequestDataFlow.ServiceOptions;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Services.Implementation;

public class MetricsProcessorService : IMetricsProcessorService
{
    /// <summary>
    /// These step names tag the begin, complete, exception and fail events of each public method.
    /// </summary>
    private const string ProcessResponseStepName = "metricsProcessing";
    private const string ProcessResponseTimeStepName = "timeMetricProcessing";
    private readonly IEventLoggerService _eventLogger;

    public MetricsProcessorService(IEventLoggerService eventLogger) => _eventLogger = eventLogger;

    public async Task<IEnumerable<TimeSeries>> CreateMetrics(
        MetricsProcessorOptions options, ExecuteRawQueryResult queryResult)
    {
        var timer = Stopwatch.StartNew();

        try
        {
            await LogBegin(options, ProcessResponseStepName);

            // A single-column result skips this check, and that one column is used as the value.
            // When the value column is missing, the check logs its own fail event and throws
            // StepFailedException; the catch below then also logs that exception and sends a
            // second fail event.
            if (queryResult.ColumnSchema.Count() > 1) await ThrowExceptionIfInvalidColumns(options, queryResult, timer);

            var metrics = await CreateMetricsCore(options, queryResult);

            await LogComplete(options, ProcessResponseStepName, timer.Elapsed);

            return metrics;
        }
        catch (Exception e)
        {
            await LogException(options, e, ProcessResponseStepName, timer.Elapsed);
        }

        await LogFail(options, ProcessResponseStepName, timer.Elapsed);
        throw new StepFailedException(ProcessResponseStepName);
    }

    public async Task<TimeSeries> CreateResponseTimeMetric(TimeMetricsProcessorOptions options,
        TimeSpan queryResponseTime)
    {
        var timer = Stopwatch.StartNew();

        try
        {
            await LogBegin(options, ProcessResponseTimeStepName);

            var metric = CreateResponseTimeMetricCore(options, queryResponseTime);

            await LogComplete(options, ProcessResponseTimeStepName, timer.Elapsed);

            return metric;
        }
        catch (Exception ex)
        {
            await LogException(options, ex, ProcessResponseTimeStepName, timer.Elapsed);
        }

        await LogFail(options, ProcessResponseTimeStepName, timer.Elapsed);
        throw new StepFailedException(ProcessResponseTimeStepName);
    }

    private async Task<IEnumerable<TimeSeries>> CreateMetricsCore(
        MetricsProcessorOptions options,
        ExecuteRawQueryResult queryResult)
    {
        // Capacity is set to the row count, but rows that fail are skipped, so the list can end up
        // shorter.
        var metrics = new List<TimeSeries>(queryResult.Result.Count());

        var valueColumnIndex = 0;
        var columns = queryResult.ColumnSchema.ToList();

        if (columns.Count > 1)
        {
            // Single throws when no column, or more than one column, matches ignoring case; that
            // throw escapes the per-row try and lands in the catch of CreateMetrics.
            var valueColumn = columns.Single(x =>
                string.Equals(x.ColumnName, options.ValueColumnName, StringComparison.OrdinalIgnoreCase));

            valueColumnIndex = columns.IndexOf(valueColumn);
        }

        foreach (var row in queryResult.Result)
        {
            try
            {
                var result = row.ToArray();
                var metric = new TimeSeries();
                // For example, the suffix "active users" gives "pg_mon_active users" and then
                // "pg_mon_active_users". An empty suffix gives "pg_mon_", which is trimmed to
                // "pg_mon".
                var metricName = ConvertToPrometheusName($"{PluginConstants.MetricNames.MetricsPrefix}_{
                    options.MetricNameSuffix}");

                // Prometheus carries the metric name in the "__name__" label.
                metric.Labels.Add(new Label { Name = "__name__", Value = metricName });

                for (var i = 0; i < columns.Count; i++)
                {
                    if (i == valueColumnIndex) continue;

                    // Only columns listed in LabelColumnNames become labels, matched ignoring
                    // case, and the label takes the configured spelling. When FirstOrDefault
                    // returns null, the column is skipped.
                    var labelName = options.LabelColumnNames.FirstOrDefault(x =>
                        x.Equals(columns[i].ColumnName, StringComparison.OrdinalIgnoreCase));

                    if (string.IsNullOrWhiteSpace(labelName)) continue;

                    // A database NULL becomes the text "null" rather than dropping the label.
                    metric.Labels.Add(new Label
                    {
                        Name = labelName,
                        Value = result[i] is DBNull ? "null" : result[i]!.ToString()
                    });
                }

                // The timestamp is the processing time in Unix milliseconds, not a time taken from
                // the query.
                metric.Samples.Add(new Sample
                {
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Value = ExtractDoubleValue(result[valueColumnIndex])
                });

                metrics.Add(metric);
            }
            catch (Exception ex)
            {
                if (options.ConsoleSyncLogLevel <= Microsoft.Extensions.Logging.LogLevel.Trace)
                    await LogTraceException(options, ex, ProcessResponseStepName);
            }
        }

        // Fixed labels are added after each series' row labels.
        EnrichLabels(options.Labels, metrics);

        return metrics;
    }

    /// <summary>
    /// Builds one series with one sample in seconds; for example, 250 ms gives 0.25. Exceptions
    /// here reach the catch of the caller.
    /// </summary>
    private TimeSeries CreateResponseTimeMetricCore(
        TimeMetricsProcessorOptions options, TimeSpan queryResponseTime)
    {
        var responseTimeMetric = new TimeSeries();

        responseTimeMetric.Labels.Add(new Label
        {
            Name = "__name__",
            Value = PluginConstants.MetricNames.QueryResponseTime
        });

        responseTimeMetric.Samples.Add(new Sample
        {
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            Value = queryResponseTime.TotalSeconds
        });

        EnrichLabels(options.Labels, new[] { responseTimeMetric });

        return responseTimeMetric;
    }

    private static string ConvertToPrometheusName(string metricName)
    {
        // The order matters: first replace every character other than letters, digits and colon
        // (underscore included) with an underscore, then collapse runs of underscores, then trim
        // both ends. For example, "pg_mon_-rate%" becomes "pg_mon__rate_", then "pg_mon_rate_",
        // then "pg_mon_rate".
        return Regex.Replace(
            Regex.Replace(
            Regex.Replace(metricName, "[^0-9A-Za-z:]", "_"), "_+", "_"), "^_+|_+$", "");
    }

    private static double ExtractDoubleValue(object obj)
    {
        return obj is not (null or DBNull) ? Convert.ToDouble(obj) : double.NaN;
    }

    private void EnrichLabels(Dictionary<string, string> labels, IEnumerable<TimeSeries> metrics)
    {
        // An empty dictionary leaves the series unchanged.
        if (!labels.Any()) return;

        // Select is deferred, so each AddRange below builds new Label objects instead of sharing
        // them across series.
        var resultLabels = labels.Select(x => new Label { Name = x.Key, Value = x.Value });

        foreach (var metric in metrics) metric.Labels.AddRange(resultLabels);
    }

    private async Task ThrowExceptionIfInvalidColumns(MetricsProcessorOptions options, ExecuteRawQueryResult queryResult,
        Stopwatch timer)
    {
        // SingleOrDefault returns null when no column matches ignoring case, and throws by itself
        // when two or more columns match.
        if (queryResult.ColumnSchema.SingleOrDefault(x =>
                string.Equals(x.ColumnName, options.ValueColumnName,
                    StringComparison.OrdinalIgnoreCase)) is null)
        {
            var logEvent = StepLogGenerator.GetStepFail(options, ProcessResponseStepName, timer.Elapsed,
                Microsoft.Extensions.Logging.LogLevel.Error);

            logEvent.AdditionalMessages.Add("error", $"ValueColumn '{options.ValueColumnName}' not found in result.");
            await _eventLogger.SendLog(options, logEvent);

            throw new StepFailedException(ProcessResponseStepName);
        }
    }

    private async Task LogBegin(LogOptions options, string stepName) =>
        await _eventLogger.SendLog(options, StepLogGenerator.GetStepBegin(options, stepName));

    private async Task LogComplete(LogOptions options, string stepName, TimeSpan stepTimeElapsed) =>
        await _eventLogger.SendLog(options, StepLogGenerator.GetStepComplete(options, stepName, stepTimeElapsed));

    /// <summary>
    /// Logs a row-level failure without elapsed time, returning the send task directly instead of
    /// awaiting it.
    /// </summary>
    private Task LogTraceException(LogOptions options, Exception ex, string stepName)
    {
        var message = ex.GetMessageForLog(Microsoft.Extensions.Logging.LogLevel.Trace);
        var logEvent = StepLogGenerator.GetStepException(options, stepName, message);

        return _eventLogger.SendLog(options, logEvent);
    }

    private async Task LogException(LogOptions options, Exception ex, string stepName, TimeSpan stepTimeElapsed)
    {
        var message = ex.GetMessageForLog(Microsoft.Extensions.Logging.LogLevel.Error);
        var logEvent = StepLogGenerator.GetStepException(options, stepName, message, stepTimeElapsed);

        await _eventLogger.SendLog(options, logEvent);
    }

    private async Task LogFail(LogOptions options,
        string stepName, TimeSpan stepTimeElapsed) =>
        await _eventLogger.SendLog(options,
            StepLogGenerator.GetStepFail(options, stepName, stepTimeElapsed, Microsoft.Extensions.Logging.LogLevel.Error
                ));
}
