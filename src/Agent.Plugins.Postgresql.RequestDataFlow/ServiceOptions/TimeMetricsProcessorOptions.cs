/*
 * Logging options plus labels appended to the query response-time metric.
 */
using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.RequestDataFlow.ServiceOptions;

public class TimeMetricsProcessorOptions : LogOptions
{
    public Dictionary<string, string> Labels { get; set; } = new();
}
