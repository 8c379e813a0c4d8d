using Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.Services
{
    /// <summary>
    /// Gives the strategy that collects a metric by its name.
    /// </summary>
    public interface IMetricStrategyFactory
    {
        MetricStrategyBase CreateMetricStrategy(string metricName);
    }
}
