/*
 * Settings for CreateMetrics, filled from SendAsMetrics by the mapping profile. Inheriting
 * LogOptions lets the processor's step logging use the same object.
 */
using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.RequestDataFlow.ServiceOptions;

public class MetricsProcessorOptions : LogOptions
{
    public string ValueColumnName { get; set; } = string.Empty;
    public string MetricNameSuffix { get; set; } = string.Empty;
    public IEnumerable<string> LabelColumnNames { get; set; } = Enumerable.Empty<string>();
    public Dictionary<string, string> Labels { get; set; } = new();
}
