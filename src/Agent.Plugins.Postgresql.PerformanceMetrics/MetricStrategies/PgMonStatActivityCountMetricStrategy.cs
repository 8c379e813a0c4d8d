/*
 * Counts the sessions in pg_stat_activity for each database, connection state, user and
 * application, and reports each count as a labelled time series. GetMetricsCore runs the query
 * over the given connection, and CreateMetric maps each row to a series carrying host, database,
 * state, user and application labels. Every database gets at least one row for each of six fixed
 * states, padded with a count of 0, so a state can be charted even when no session is in it. A
 * null connection or query result gives no series.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonStatActivityCountMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_stat_activity_count";

    public PgMonStatActivityCountMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    public override string GetMetricName()
    {
        return MetricName;
    }

    /// <summary>
    /// The LEFT JOIN matches on state and database name only. A state used by two users in one
    /// database therefore yields two rows, while an unused state yields one row with NULL user,
    /// NULL application and count 0. Sessions whose state is NULL or not in the VALUES list never
    /// match and are not counted.
    /// </summary>
    private const string PgMonStatActivityCountQuery =
        @"SELECT
	pg_database.datname,
	tmp.state,
	tmp2.usename,
	tmp2.application_name,
	COALESCE(count,0) as count
FROM
	(
	  VALUES ('active'),
	  		 ('idle'),
	  		 ('idle in transaction'),
	  		 ('idle in transaction (aborted)'),
	  		 ('fastpath function call'),
	  		 ('disabled')
	) AS tmp(state) CROSS JOIN pg_database
LEFT JOIN
(
	SELECT
		datname,
		state,
		usename,
		application_name,
		count(*) AS count
	FROM pg_stat_activity GROUP BY datname,state,usename,application_name) AS tmp2
	ON tmp.state = tmp2.state AND pg_database.datname = tmp2.datname";

    protected override async Task<IEnumerable<TimeSeries>> GetMetricsCore(MetricStrategyOptions options,
        IRawSqlService sqlService, NpgsqlConnection? connection)
    {
        if (connection is null)
            return Enumerable.Empty<TimeSeries>();
        var query = await sqlService.ExecuteQuery(options, connection, PgMonStatActivityCountQuery);
        if (query is null) return Enumerable.Empty<TimeSeries>();
        return await CreateMetric(options, query.Result);
    }

    private async Task<IEnumerable<TimeSeries>> CreateMetric(MetricStrategyOptions options,
        IEnumerable<IEnumerable<object>> queryResult)
    {
        // Count() walks the rows once for the list capacity before the loop walks them again.
        var metrics = new List<TimeSeries>(queryResult.Count());

        foreach (var row in queryResult)
        {
            try
            {
                var parts = row.ToArray();
                var datname = parts[0]?.ToString();
                var state = parts[1]?.ToString();
                // A NULL user or application name comes as DBNull, whose text gives an empty label
                // value.
                var usename = parts[2]?.ToString();
                var applicationName = parts[3]?.ToString();
                var count = ExtractDoubleValue(parts[4]);
                // Rows without a database name are skipped, after all five columns have been read.
                if (String.IsNullOrWhiteSpace(datname)) continue;
                var metric = new TimeSeries();
                metric.Labels.Add(new Label { Name = "__name__", Value = MetricName });
                metric.Labels.Add(new Label { Name = "instance", Value = options.Host });
                metric.Labels.Add(new Label { Name = "datname", Value = datname });
                metric.Labels.Add(new Label { Name = "state", Value = state });
                metric.Labels.Add(new Label { Name = "usename", Value = usename });
                metric.Labels.Add(new Label { Name = "application_name", Value = applicationName });
                metric.Samples.Add(new Sample
                {
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Value = count
                });
                metrics.Add(metric);
            }
            catch (Exception ex)
            {
                // An error on one row skips just that row and is logged only at Trace level.
                if (options.ConsoleSyncLogLevel == LogLevel.Trace)
                {
                    await LogTraceException(options, ex);
                }
            }
        }

        return metrics;
    }
}
