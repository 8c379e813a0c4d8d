/*
 * Contract for building Prometheus TimeSeries: one series from a measured query duration, and a
 * list of series from a raw query result.
 */
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.RequestDataFlow.ServiceOptions;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Services;

public interface IMetricsProcessorService
{
    Task<TimeSeries> CreateResponseTimeMetric(TimeMetricsProcessorOptions options, TimeSpan queryResponseTime);
    Task<IEnumerable<TimeSeries>> CreateMetrics(MetricsProcessorOptions options, ExecuteRawQueryResult queryResult);
}
