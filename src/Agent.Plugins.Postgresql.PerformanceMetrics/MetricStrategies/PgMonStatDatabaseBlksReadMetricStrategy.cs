/*
 * Reports blks_read from pg_stat_database, the cumulative count of blocks that had to be read
 * because they were not in the buffer cache. It produces one time series per database, labelled
 * with host and database name. GetMetricsCore queries the view over the given connection, and
 * CreateMetric converts each row. A null connection or null query result gives no series. The
 * value only grows until statistics are reset, so comparing it with blks_hit over the same
 * interval gives a cache hit ratio.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonStatDatabaseBlksReadMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_stat_database_blks_read";

    public PgMonStatDatabaseBlksReadMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    public override string GetMetricName()
    {
        return MetricName;
    }

    /// <summary>
    /// The view can include a row with a NULL datname for shared objects, which the blank-name
    /// check in CreateMetric drops.
    /// </summary>
    private const string PgMonStatDatabaseBlksReadQuery = @"SELECT datname ,blks_read FROM pg_stat_database;";

    protected override async Task<IEnumerable<TimeSeries>> GetMetricsCore(MetricStrategyOptions options,
        IRawSqlService sqlService, NpgsqlConnection? connection)
    {
        if (connection is null)
            return Enumerable.Empty<TimeSeries>();
        var query = await sqlService.ExecuteQuery(options, connection, PgMonStatDatabaseBlksReadQuery);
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
                var datname = parts[0]?.ToString();
                var value = ExtractDoubleValue(parts[1]);
                // DBNull text is empty, so a NULL database name is caught here along with a null
                // reference.
                if (String.IsNullOrWhiteSpace(datname)) continue;
                var metric = new TimeSeries();
                metric.Labels.Add(new Label { Name = "__name__", Value = MetricName });
                metric.Labels.Add(new Label { Name = "instance", Value = options.Host });
                metric.Labels.Add(new Label { Name = "datname", Value = datname });
                metric.Samples.Add(new Sample
                {
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Value = value
                });
                metrics.Add(metric);
            }
            catch (Exception ex)
            {
                // A row that fails to convert is dropped and is logged only at Trace level.
                if (options.ConsoleSyncLogLevel == LogLevel.Trace)
                {
                    await LogTraceException(options, ex);
                }
            }
        }

        return metrics;
    }
}
