/*
 * Describes how a multi-column result becomes metrics: the column that holds the value (default
 * "VALUE") and the columns that become labels.
 */
using Agent.Plugins.Postgresql.RequestDataFlow.Configuration;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

public class TableConversionParameters
{
    public string ValueColumn { get; set; } = PluginConstants.DefaultParameterValues.ValueColumn;
    public int MetricSendLimit { get; set; } = PluginConstants.DefaultParameterValues.MetricSendLimit;
    public IEnumerable<string> LabelColumns { get; set; } = Enumerable.Empty<string>();
}
