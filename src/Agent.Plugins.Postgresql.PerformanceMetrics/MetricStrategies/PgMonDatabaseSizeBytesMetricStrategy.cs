/*
 * Produces one time series per database listed in pg_database, holding its size in bytes from
 * pg_database_size. It returns nothing when there is no connection or the query result is null.
 * Otherwise each row becomes a series labelled with the metric name, the options' host as
 * instance, and the database name. Rows are handled one at a time, so a row that fails to convert
 * is dropped without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonDatabaseSizeBytesMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_database_size_bytes";

    private const string PgMonDatabaseSizeBytesQuery = """
                                                       SELECT pg_database.datname, 
                                                       pg_database_size(pg_database.datname) AS pg_database_size 
                                                       FROM pg_database;
                                                       """;

    public PgMonDatabaseSizeBytesMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    #region Основная логика

    public override string GetMetricName() => MetricName;

    protected override async Task<IEnumerable<TimeSeries>> GetMetricsCore(
        MetricStrategyOptions options,
        IRawSqlService sqlService,
        NpgsqlConnection? connection)
    {
        // A failed connect in the task leaves this null. Returning empty lets the base class log a
        // normal completion with no series.
        if (connection == null)
        {
            return Enumerable.Empty<TimeSeries>();
        }

        var queryResult = await sqlService.ExecuteQuery(options, connection, PgMonDatabaseSizeBytesQuery);

        return queryResult is null
            ? Enumerable.Empty<TimeSeries>()
            : await CreateMetric(options, queryResult.Result);
    }

    #endregion Основная логика

    private async Task<IEnumerable<TimeSeries>> CreateMetric(
        MetricStrategyOptions options,
        IEnumerable<IEnumerable<object?>> queryResult)
    {
        // Count() goes through the rows once just to size the list, and the foreach below goes
        // through them again.
        var metrics = new List<TimeSeries>(queryResult.Count());

        foreach (IEnumerable<object?> row in queryResult)
        {
            try
            {
                object?[] array = row.ToArray();

                string? datName = array[0]?.ToString();
                // A NULL size becomes NaN and is still emitted; only the name check below skips a
                // row.
                double value = ExtractDoubleValue(array[1]);

                if (string.IsNullOrWhiteSpace(datName))
                {
                    continue;
                }

                var ts = new TimeSeries();
                ts.Labels.Add(new Label { Name = "__name__", Value = MetricName });
                ts.Labels.Add(new Label { Name = "instance", Value = options.Host });
                ts.Labels.Add(new Label { Name = "datname", Value = datName });
                // The timestamp is read separately for each row, so series from one query can
                // carry slightly different times.
                ts.Samples.Add(new Sample { Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(), Value = value });

                metrics.Add(ts);
            }
            catch (Exception ex)
            {
                // Conversion or indexing errors, such as a row with fewer than two columns, are
                // logged only when the console level is Trace. The row is skipped either way.
                if (options.ConsoleSyncLogLevel == Microsoft.Extensions.Logging.LogLevel.Trace)
                {
                    await LogTraceException(options, ex);
                }
            }
        }

        return metrics;
    }
}
