/*
 * Reports how many locks pg_locks lists for each database and each of nine fixed PostgreSQL lock
 * modes, as one Prometheus time series per pair. GetMetricsCore runs the query over the given
 * connection and passes the rows to CreateMetric. CreateMetric turns each row into a series with
 * host, database and mode labels and a single sample. A missing connection or a null query result
 * yields no series, and a row that fails to convert is skipped.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonLocksCountMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_locks_count";

    public PgMonLocksCountMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    public override string GetMetricName()
    {
        return MetricName;
    }

    /// <summary>
    /// Cross-joining the VALUES list with pg_database gives every database all nine modes, and
    /// COALESCE turns a missing pg_locks group into 0. With three databases the query returns 27
    /// rows even when no locks exist. Modes are lowercased before matching, and the WHERE clause
    /// leaves out locks whose database is NULL.
    /// </summary>
    private const string PgLocksQuery = @"SELECT 
  pg_database.datname as datname,
  tmp.mode as mode,
  COALESCE(count, 0) as count 
FROM 
  (
    VALUES 
      ('accesssharelock'), 
      ('rowsharelock'), 
      ('rowexclusivelock'), 
      ('shareupdateexclusivelock'), 
      ('sharelock'), 
      ('sharerowexclusivelock'), 
      ('exclusivelock'), 
      ('accessexclusivelock'), 
      ('sireadlock')
  ) AS tmp(mode)
  CROSS JOIN pg_database 
  LEFT JOIN (
    SELECT 
      database, 
      lower(mode) AS mode, 
      count(*) AS count 
    FROM 
      pg_locks 
    WHERE 
      database IS NOT NULL 
    GROUP BY 
      database, 
      lower(mode)
  ) AS tmp2 ON tmp.mode = tmp2.mode 
  and pg_database.oid = tmp2.database 
ORDER BY 
  1";


    protected override async Task<IEnumerable<TimeSeries>> GetMetricsCore(MetricStrategyOptions options,
        IRawSqlService sqlService, NpgsqlConnection? connection)
    {
        if (connection is null)
            return Enumerable.Empty<TimeSeries>();
        var query = await sqlService.ExecuteQuery(options, connection, PgLocksQuery);
        if (query is null) return Enumerable.Empty<TimeSeries>();
        return await CreateMetric(options, query.Result);
    }

    private async Task<IEnumerable<TimeSeries>> CreateMetric(MetricStrategyOptions options,
        IEnumerable<IEnumerable<object>> queryResult)
    {
        // Count() walks the rows once to size the list, and the loop walks them again.
        var metrics = new List<TimeSeries>(queryResult.Count());

        foreach (var row in queryResult)
        {
            try
            {
                var parts = row.ToArray();
                var datname = parts[0]?.ToString();
                var mode = parts[1]?.ToString();
                var count = ExtractDoubleValue(parts[2]);
                // A row with a blank database name is dropped after its values are read and before
                // any series is built.
                if (String.IsNullOrWhiteSpace(datname)) continue;
                var metric = new TimeSeries();
                metric.Labels.Add(new Label { Name = "__name__", Value = MetricName });
                metric.Labels.Add(new Label { Name = "instance", Value = options.Host });
                metric.Labels.Add(new Label { Name = "datname", Value = datname });
                metric.Labels.Add(new Label { Name = "mode", Value = mode });
                metric.Samples.Add(new Sample
                {
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Value = count
                });
                metrics.Add(metric);
            }
            catch (Exception ex)
            {
                // Conversion errors are swallowed row by row and logged only at Trace level, so at
                // other levels a bad row simply disappears from the output.
                if (options.ConsoleSyncLogLevel == LogLevel.Trace)
                {
                    await LogTraceException(options, ex);
                }
            }
        }

        return metrics;
    }
}
