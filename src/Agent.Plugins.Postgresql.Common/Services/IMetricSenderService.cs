/*
 * Contract for pushing Prometheus time series using the given sender options.
 */
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.Common.Services;

public interface IMetricSenderService
{
    Task PushMetrics(MetricsSenderOptions options, IEnumerable<TimeSeries> metrics);
}
