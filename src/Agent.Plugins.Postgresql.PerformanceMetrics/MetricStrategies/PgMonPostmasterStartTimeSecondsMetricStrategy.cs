/*
 * Reports when the PostgreSQL server process started, as Unix epoch seconds, in a time series
 * labelled with the configured host. GetMetricsCore runs a one-row query, and CreateMetric
 * converts each returned row into a series with one sample. A null connection or a null query
 * result gives no series. A row that throws is skipped and is logged only at Trace level.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonPostmasterStartTimeSecondsMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_postmaster_start_time_seconds";

    public PgMonPostmasterStartTimeSecondsMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    public override string GetMetricName()
    {
        return MetricName;
    }

    /// <summary>
    /// extract(epoch ...) turns the start timestamp into seconds since 1970-01-01 UTC, so the
    /// sample value is a start time, not an uptime.
    /// </summary>
    private const string PgMonPostmasterStartTimeSecondsQuery =
        @"SELECT extract(epoch from pg_postmaster_start_time) from pg_postmaster_start_time();";

    protected override async Task<IEnumerable<TimeSeries>> GetMetricsCore(MetricStrategyOptions options,
        IRawSqlService sqlService, NpgsqlConnection? connection)
    {
        if (connection is null)
            return Enumerable.Empty<TimeSeries>();
        var query = await sqlService.ExecuteQuery(options, connection, PgMonPostmasterStartTimeSecondsQuery);
        if (query is null) return Enumerable.Empty<TimeSeries>();
        return await CreateMetric(options, query.Result);
    }

    private async Task<IEnumerable<TimeSeries>> CreateMetric(MetricStrategyOptions options,
        IEnumerable<IEnumerable<object>> queryResult)
    {
        var metrics = new List<TimeSeries>(queryResult.Count());

        foreach (var row in queryResult)
        {
            try
            {
                var parts = row.ToArray();
                // The single column is the epoch value. A row without it makes the indexer throw,
                // and the catch below drops that row.
                var value = ExtractDoubleValue(parts[0]);
                var metric = new TimeSeries();
                metric.Labels.Add(new Label { Name = "__name__", Value = MetricName });
                metric.Labels.Add(new Label { Name = "instance", Value = options.Host });
                // The sample timestamp is the collection time in milliseconds, while the value
                // itself is in seconds.
                metric.Samples.Add(new Sample
                {
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Value = value
                });
                metrics.Add(metric);
            }
            catch (Exception ex)
            {
                if (options.ConsoleSyncLogLevel == LogLevel.Trace)
                {
                    await LogTraceException(options, ex);
                }
            }
        }

        return metrics;
    }
}
