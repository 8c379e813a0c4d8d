using System.Collections.Generic;
using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.Models
{
    /// <summary>
    /// Опции стратегии получения метрик.
    /// </summary>
    public class MetricStrategyOptions : LogOptions
    {
        /// <summary>
        /// Хост БД, с которой получаются метрики.
        /// </summary>
        public string? Host { get; set; } = string.Empty;

        /// <summary>
        /// Дополнительные лэйблы, которые добавятся ко всем полученным метрикам.
        /// </summary>
        public Dictionary<string, string> Labels { get; set; } = new();
    }
}
