/*
 * Reports how far a streaming replica's replay lags, in seconds, as one time series for the
 * configured host. The query works out the lag and whether the server is in recovery. CreateMetric
 * keeps the lag only for a replica and emits NaN for a primary, so a primary shows no value rather
 * than a zero lag. A null connection or query result gives no series.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonReplicationLagMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_replication_lag";

    public PgMonReplicationLagMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    public override string GetMetricName()
    {
        return MetricName;
    }

    /// <summary>
    /// Lag is 0 on a primary and when everything received has been replayed. Otherwise it is the
    /// seconds since the last replayed transaction, floored at 0 by GREATEST. For example, a
    /// replica whose last replay was 12.5 seconds ago and that still has unreplayed WAL reports
    /// 12.5.
    /// </summary>
    private const string PgMonReplicationLagQuery =
        @"SELECT
	CASE
		WHEN NOT pg_is_in_recovery() THEN 0
                WHEN pg_last_wal_receive_lsn () = pg_last_wal_replay_lsn () THEN 0
		ELSE GREATEST (0, EXTRACT(EPOCH FROM (now() - pg_last_xact_replay_timestamp())))
	END AS lag,
	CASE
		WHEN pg_is_in_recovery() THEN 1
		ELSE 0
	END as is_replica";

    protected override async Task<IEnumerable<TimeSeries>> GetMetricsCore(MetricStrategyOptions options,
        IRawSqlService sqlService, NpgsqlConnection? connection)
    {
        if (connection is null)
            return Enumerable.Empty<TimeSeries>();
        var query = await sqlService.ExecuteQuery(options, connection, PgMonReplicationLagQuery);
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
                var lag = ExtractDoubleValue(parts[0]);
                var isReplica = ExtractDoubleValue(parts[1]);
                var metric = new TimeSeries();
                metric.Labels.Add(new Label { Name = "__name__", Value = MetricName });
                metric.Labels.Add(new Label { Name = "instance", Value = options.Host });
                // is_replica comes back as 1 or 0, and only 1 keeps the lag. A primary's row
                // therefore gets NaN even though the query reports 0 for it.
                metric.Samples.Add(new Sample
                {
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Value = (isReplica == 1.0) ? lag : double.NaN
                });
                metrics.Add(metric);
            }
            catch (Exception ex)
            {
                // Row conversion errors are dropped and logged only when the console log level is
                // Trace.
                if (options.ConsoleSyncLogLevel == LogLevel.Trace)
                {
                    await LogTraceException(options, ex);
                }
            }
        }

        return metrics;
    }
}
