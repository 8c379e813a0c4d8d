/*
 * Metric-sending settings. The mapping profile gives the suffix, labels and table conversion to
 * MetricsProcessorOptions, and the batch size and write settings to MetricsSenderOptions.
 */
using Agent.Plugins.Postgresql.RequestDataFlow.Configuration;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

public class SendAsMetricsParameters
{
    public int BatchSize { get; set; } = PluginConstants.DefaultParameterValues.SendMetricsBatchSize;
    public string MetricNameSuffix { get; set; } = string.Empty;
    public TableConversionParameters TableConversion { get; set; } = new();
    public Dictionary<string, string> Labels { get; set; } = new();
    /// <summary>
    /// These are kept as strings and converted by ToTimeSpan when mapped.
    /// </summary>
    public string WriteTimeout { get; set; } = PluginConstants.DefaultParameterValues.WriteTimeout;
    public string WriteMinBackoff { get; set; } = PluginConstants.DefaultParameterValues.WriteMinBackoff;
    public string WriteMaxBackoff { get; set; } = PluginConstants.DefaultParameterValues.WriteMaxBackoff;
}
