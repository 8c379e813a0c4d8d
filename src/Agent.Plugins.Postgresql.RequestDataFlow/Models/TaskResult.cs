/*
 * Outcome values of a task run, nullable so that an unset value differs from zero.
 */
namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

internal class TaskResult
{
    public int? QueryResultRowCount { get; set; }
    public TimeSpan? QueryResponseTime { get; set; }
    public int? SentMetricsCount { get; set; }
    public int? SentEventsCount { get; set; }
}
