/*
 * Reports whether the database is reachable, as a single series for the configured host. The value
 * is 1 when a connection was passed in and 0 when it was null. No query is run, so the result
 * rests entirely on whether a connection was supplied.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

public class PgMonUpMetricStrategy : MetricStrategyBase
{
    public const string MetricName = "pg_mon_up";

    public PgMonUpMetricStrategy(IEventLoggerService eventLogger) : base(eventLogger)
    {
    }

    public override string GetMetricName()
    {
        return MetricName;
    }

    protected override Task<IEnumerable<TimeSeries>> GetMetricsCore(MetricStrategyOptions options,
        IRawSqlService sqlService, NpgsqlConnection? connection)
    {
        bool isLive = connection is not null;
        var metric = CreateMetric(options, isLive);
        // Unlike the other strategies, this returns exactly one series even without a connection,
        // and it completes synchronously.
        return Task.FromResult<IEnumerable<TimeSeries>>(new[] { metric });
    }

    private TimeSeries CreateMetric(MetricStrategyOptions options, bool isDatabaseAvailable)
    {
        var metric = new TimeSeries();
        metric.Labels.Add(new Label { Name = "__name__", Value = MetricName });
        metric.Labels.Add(new Label { Name = "instance", Value = options.Host });
        metric.Samples.Add(new Sample
        {
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            Value = isDatabaseAvailable ? 1.0 : 0.0
        });
        return metric;
    }
}
