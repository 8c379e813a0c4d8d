using System.Collections.Generic;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.PerformanceMetrics.Configuration;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.Models
{
    /// <summary>
    /// Параметры задачи на выполнение плагина Postgresql.PerformanceMetrics.
    /// </summary>
    public class TaskParameters : TaskParametersBase
    {
        ///<summary> Имя БД. </summary>
        public string DbName { get; set; } = "postgres";

        /// <summary> Таймаут на снятие метрик. </summary>
        public string ScrapeTimeout { get; set; } = "10s";

        /// <summary> Таймаут на запись. </summary>
        public string WriteTimeout { get; set; } = "30s";

        /// <summary> Минимальное время ожидания при повторных попытках. </summary>
        public string WriteMinBackoff { get; set; } = "30ms";

        /// <summary> Максимальное время ожидания при повторных попытках. </summary>
        public string WriteMaxBackoff { get; set; } = "5s";

        /// <summary> Максимальное количество метрик в запросе на запись. </summary>
        public long MaxSamplesPerSend { get; set; } = 2000;

        /// <summary> Лэйблы, добаляемые к каждой метрике. </summary>
        public Dictionary<string, string>? Labels { get; set; } = new();

        /// <summary> Список метрик для сбора. </summary>
        public IEnumerable<string>? Metrics { get; set; } = PluginConstants.DefaultParameterValues.Metrics;
    }
}
