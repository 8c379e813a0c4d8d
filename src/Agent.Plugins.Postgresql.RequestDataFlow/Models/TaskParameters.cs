/*
 * Top-level task settings built on TaskParametersBase: the database, the query, the send mode, and
 * one section per output. Each section starts as a new instance with defaults, so the mapping
 * profile can read nested values without null checks unless configuration sets a section to null.
 */
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.RequestDataFlow.Configuration;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

public class TaskParameters : TaskParametersBase
{
    public string DbName { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public SendAsModes SendAs { get; set; } = PluginConstants.DefaultParameterValues.SendAs;
    public bool SendQueryResponseTime { get; set; } = PluginConstants.DefaultParameterValues.SendQueryResponseTime;
    public SendAsEventsParameters SendAsEvents { get; set; } = new();
    public SendAsMetricsParameters SendAsMetrics { get; set; } = new();
    public QueryResponseTimeMetricParameters QueryResponseTimeMetric { get; set; } = new();
}
