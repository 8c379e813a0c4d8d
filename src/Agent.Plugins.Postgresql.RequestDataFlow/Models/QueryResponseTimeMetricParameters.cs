/*
 * Holds extra labels appended to the query response-time metric.
 */
namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

public class QueryResponseTimeMetricParameters
{
    public Dictionary<string, string> Labels { get; set; } = new();
}
