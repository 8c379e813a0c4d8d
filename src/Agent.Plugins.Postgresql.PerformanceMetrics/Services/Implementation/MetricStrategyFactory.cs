/*
 * Maps a requested metric name to a new strategy instance, each sharing the factory's event
 * logger. Matching is an exact, case-sensitive string comparison against each strategy's
 * MetricName constant, and ten names are recognised. Any other name yields a NotFoundStrategy,
 * which logs the unknown name as an error and produces no series. A new object is created on every
 * call, so strategies keep no state between calls.
 */
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.Services.Implementation
{
    public class MetricStrategyFactory : IMetricStrategyFactory
    {
        private readonly IEventLoggerService _eventLogger;

        public MetricStrategyFactory(IEventLoggerService eventLogger)
        {
            _eventLogger = eventLogger;
        }

        public MetricStrategyBase CreateMetricStrategy(string metricName)
        {
            // To add a metric, write a MetricStrategyBase subclass with a MetricName constant and
            // add an arm here. Without an arm its name falls through to NotFoundStrategy.
            return metricName switch
            {
                PgMonDatabaseSizeBytesMetricStrategy.MetricName =>
                    new PgMonDatabaseSizeBytesMetricStrategy(_eventLogger),
                PgMonLocksCountMetricStrategy.MetricName =>
                    new PgMonLocksCountMetricStrategy(_eventLogger),
                PgMonPostmasterStartTimeSecondsMetricStrategy.MetricName =>
                    new PgMonPostmasterStartTimeSecondsMetricStrategy(_eventLogger),
                PgMonReplicationLagMetricStrategy.MetricName =>
                    new PgMonReplicationLagMetricStrategy(_eventLogger),
                PgMonStatActivityCountMetricStrategy.MetricName =>
                    new PgMonStatActivityCountMetricStrategy(_eventLogger),
                PgMonStatActivityMaxTxDurationMetricStrategy.MetricName =>
                    new PgMonStatActivityMaxTxDurationMetricStrategy(_eventLogger),
                PgMonStatDatabaseBlksHitMetricStrategy.MetricName =>
                    new PgMonStatDatabaseBlksHitMetricStrategy(_eventLogger),
                PgMonStatDatabaseBlksReadMetricStrategy.MetricName =>
                    new PgMonStatDatabaseBlksReadMetricStrategy(_eventLogger),
                PgMonStatDatabaseDeadlocksMetricStrategy.MetricName =>
                    new PgMonStatDatabaseDeadlocksMetricStrategy(_eventLogger),
                PgMonUpMetricStrategy.MetricName =>
                    new PgMonUpMetricStrategy(_eventLogger),
                _ =>
                    new NotFoundStrategy(_eventLogger, metricName)
            };
        }
    }
}
