/*
 * Handles a metric name the factory does not recognise: it reports that name, and its GetMetrics
 * sends one error-level step fail event with the name under "unknownMetric" and returns no series,
 * without using the connection or the SQL service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

/// <summary>
/// Метрики с неизвестным именем.
/// </summary>
public class NotFoundStrategy : MetricStrategyBase
{
    private readonly string _metricName;

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="eventLogger"></param>
    /// <param name="metricName">Имя метрики.</param>
    public NotFoundStrategy(
        IEventLoggerService eventLogger,
        string metricName) : base(eventLogger)
    {
        _metricName = metricName;
    }

    #region Основная логика

    public override string GetMetricName() => _metricName;

    /// <summary>
    /// Replaces the base flow entirely, so no begin, complete or metricName events are sent and no
    /// option labels are applied; the result is always an empty array.
    /// </summary>
    public override async Task<IEnumerable<TimeSeries>> GetMetrics(
        MetricStrategyOptions options,
        IRawSqlService sqlService,
        NpgsqlConnection? connection)
    {
        #region LogError

        var logEvent = StepLogGenerator.GetStepFail(options, ProcessMetricsStepName, logLevel: Microsoft.Extensions.Logging.LogLevel.Error);
        logEvent.AdditionalMessages!.Add("unknownMetric", GetMetricName());
        await _eventLogger.SendLog(options, logEvent);

        #endregion LogError

        return Array.Empty<TimeSeries>();
    }

    /// <summary>
    /// Отдельные обработки ответа метрик.
    /// </summary>
    protected override Task<IEnumerable<TimeSeries>> GetMetricsCore(
        MetricStrategyOptions options,
        IRawSqlService sqlService,
        NpgsqlConnection? connection)
    {
        // Returns an empty sequence; the GetMetrics override above does not call it.
        return Task.FromResult(Enumerable.Empty<TimeSeries>());
    }

    #endregion Основная логика
}
