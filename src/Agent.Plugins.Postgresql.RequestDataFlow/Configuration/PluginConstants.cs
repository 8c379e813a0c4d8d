/*
 * Holds the defaults that the parameter models assign in their property initializers, plus the
 * metric names used by the metrics processor.
 */
using Agent.Plugins.Postgresql.RequestDataFlow.Models;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Configuration;

internal static class PluginConstants
{
    public static class DefaultParameterValues
    {
        public const bool SendQueryResponseTime = false;

        public const int SendEventsBatchSize = 100;
        public const int SendMetricsBatchSize = 10;

        public const SendAsModes SendAs = SendAsModes.Events;
        public const QueryResultModes QueryResult = QueryResultModes.Number;

        public const string ValueColumn = "VALUE";
        public const int MetricSendLimit = 10;

        /// <summary>
        /// Durations are strings, which the mapping profile converts with ToTimeSpan.
        /// </summary>
        public const string WriteTimeout = "30s";
        public const string WriteMinBackoff = "30ms";
        public const string WriteMaxBackoff = "5s";
    }

    public static class MetricNames
    {
        /// <summary>
        /// This is also the start of every row metric name, which the processor builds as pg_mon_
        /// plus the configured suffix.
        /// </summary>
        public const string MetricsPrefix = "pg_mon";
        /// <summary>
        /// Resolves to "pg_mon_query_response_time".
        /// </summary>
        public const string QueryResponseTime = MetricsPrefix + "_query_response_time";
    }
}
