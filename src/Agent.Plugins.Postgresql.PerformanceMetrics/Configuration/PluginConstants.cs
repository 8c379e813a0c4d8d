using Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.Configuration;

/// <summary>
/// Default parameter values of the plugin.
/// </summary>
internal static class PluginConstants
{
    /// <summary>
    /// The entries use each strategy's MetricName constant, so renaming a metric also changes this
    /// list. The list is kept in alphabetical order of the class names.
    /// </summary>
    public static class DefaultParameterValues
    {
        /// <summary>
        /// Every metric that MetricStrategyFactory knows.
        /// </summary>
        public static readonly IEnumerable<string> Metrics = new[]
        {
            PgMonDatabaseSizeBytesMetricStrategy.MetricName,
            PgMonLocksCountMetricStrategy.MetricName,
            PgMonPostmasterStartTimeSecondsMetricStrategy.MetricName,
            PgMonReplicationLagMetricStrategy.MetricName,
            PgMonStatActivityCountMetricStrategy.MetricName,
            PgMonStatActivityMaxTxDurationMetricStrategy.MetricName,
            PgMonStatDatabaseBlksHitMetricStrategy.MetricName,
            PgMonStatDatabaseBlksReadMetricStrategy.MetricName,
            PgMonStatDatabaseDeadlocksMetricStrategy.MetricName,
            PgMonUpMetricStrategy.MetricName
        };
    }
}
