/*
 * Reports the longest-running open transaction in seconds for each database, session state, user
 * and application, taken from pg_stat_activity. GetMetricsCore runs the query over the given
 * connection, and CreateMetric turns each row into a series labelled with host, state, database,
 * user and application. The same six-state padding as the session count applies, so every database
 * reports each state, with 0 where nothing matches. A null connection or query result gives no
 * series, and rows that fail to convert are dropped.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonStatActivityMaxTxDurationMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_stat_activity_max_tx_duration";

    public PgMonStatActivityMaxTxDurationMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    public override string GetMetricName()
    {
        return MetricName;
    }

    /// <summary>
    /// xact_start is NULL for a session with no open transaction, so MAX ignores that session. A
    /// group in which no session has an open transaction, and every padded row, ends up as 0
    /// through COALESCE. For example, two active sessions whose transactions began 3 and 40 seconds
    /// ago, with the same database, user and application, give 40.
    /// </summary>
    private const string PgMonStatActivityMaxTxDurationQuery =
        @"SELECT
	pg_database.datname,
	tmp.state,
	tmp2.usename,
	tmp2.application_name,
	COALESCE(max_tx_duration,0) as max_tx_duration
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
		MAX(EXTRACT(EPOCH FROM now() - xact_start))::float AS max_tx_duration
	FROM pg_stat_activity GROUP BY datname,state,usename,application_name) AS tmp2
	ON tmp.state = tmp2.state AND pg_database.datname = tmp2.datname";

    protected override async Task<IEnumerable<TimeSeries>> GetMetricsCore(MetricStrategyOptions options,
        IRawSqlService sqlService, NpgsqlConnection? connection)
    {
        if (connection is null)
            return Enumerable.Empty<TimeSeries>();
        var query = await sqlService.ExecuteQuery(options, connection, PgMonStatActivityMaxTxDurationQuery);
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
                var state = parts[1]?.ToString();
                // Padding rows carry NULL user and application names, which come as DBNull and
                // give empty label values.
                var usename = parts[2]?.ToString();
                var applicationName = parts[3]?.ToString();
                var value = ExtractDoubleValue(parts[4]);
                // A blank database name skips the row after its values have been read.
                if (String.IsNullOrWhiteSpace(datname)) continue;
                var metric = new TimeSeries();
                metric.Labels.Add(new Label { Name = "__name__", Value = MetricName });
                metric.Labels.Add(new Label { Name = "instance", Value = options.Host });
                // Here the state label is added before datname, unlike in the session count
                // metric. The set of labels is the same.
                metric.Labels.Add(new Label { Name = "state", Value = state });
                metric.Labels.Add(new Label { Name = "datname", Value = datname });
                metric.Labels.Add(new Label { Name = "usename", Value = usename });
                metric.Labels.Add(new Label { Name = "application_name", Value = applicationName });
                metric.Samples.Add(new Sample
                {
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Value = value
                });
                metrics.Add(metric);
            }
            catch (Exception ex)
            {
                // Failures on a row are swallowed and are logged only when the console log level
                // is Trace.
                if (options.ConsoleSyncLogLevel == LogLevel.Trace)
                {
                    await LogTraceException(options, ex);
                }
            }
        }

        return metrics;
    }
}
