/*
 * Result reported in the task's log events; SentMetricCount stays null until metrics are sent.
 */
namespace Agent.Plugins.Postgresql.PerformanceMetrics.Models
{
    internal class TaskResult
    {
        public int? SentMetricCount { get; set; }
    }
}
