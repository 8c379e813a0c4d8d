/*
 * Contract for pushing Prometheus time series for one stream key and userspace.
 */
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.Common.HttpServices;

public interface IMetricCollectorApiHttpService
{
    Task PushMetrics(string streamKey, IEnumerable<TimeSeries> metrics, long userspaceId, CancellationToken cancellationToken);
}
