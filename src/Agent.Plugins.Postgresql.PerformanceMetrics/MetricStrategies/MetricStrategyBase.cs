/*
 * Runs one metric with a shared logging flow. GetMetrics logs the step start, delegates to the
 * subclass's GetMetricsCore, appends the option labels to every returned series and logs
 * completion with the elapsed time. An exception from the core or from enrichment is logged as a
 * step exception and then a step fail, and an empty sequence is returned, so callers get no throw
 * from here. Every log event carries the subclass's metric name under the "metricName" key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.MetricStrategies;

/// <summary>
/// Базовый класс стратегии получения метрики.
/// </summary>
public abstract class MetricStrategyBase
{
    #region Поля и свойства

    /// <summary>
    /// Step name used by the begin, complete, exception and fail events of a metric;
    /// NotFoundStrategy uses it too.
    /// </summary>
    protected const string ProcessMetricsStepName = "metricsProcessing";

    protected readonly IEventLoggerService _eventLogger;

    /// <summary>
    /// Value put under "metricName" in log events; NotFoundStrategy returns the requested unknown
    /// name here.
    /// </summary>
    public abstract string GetMetricName();

    #endregion Поля и свойства

    #region Конструктор

    protected MetricStrategyBase(IEventLoggerService eventLogger)
    {
        _eventLogger = eventLogger;
    }

    #endregion Конструктор

    #region Основная логика

    /// <summary>
    /// The stopwatch starts before LogBegin, so the elapsed time in the complete and fail events
    /// includes the begin logging and label enrichment. A subclass may override this method
    /// entirely, as NotFoundStrategy does, and then skips this flow.
    /// </summary>
    public virtual async Task<IEnumerable<TimeSeries>> GetMetrics(
        MetricStrategyOptions options,
        IRawSqlService sqlService,
        NpgsqlConnection? connection)
    {
        var timer = Stopwatch.StartNew();

        try
        {
            await LogBegin(options);

            IEnumerable<TimeSeries> metrics = await GetMetricsCore(options, sqlService, connection);

            EnrichLabels(options, metrics);

            await LogComplete(options, timer.Elapsed);

            return metrics;
        }
        catch (Exception ex)
        {
            await LogException(options, ex, timer.Elapsed);
        }

        // Reached only after the catch, so the exception event is followed by a fail event with a
        // slightly later elapsed time.
        await LogFail(options, timer.Elapsed);
        return Enumerable.Empty<TimeSeries>();
    }

    /// <summary>
    /// Отдельные обработки ответа метрик.
    /// </summary>
    protected abstract Task<IEnumerable<TimeSeries>> GetMetricsCore(
        MetricStrategyOptions options,
        IRawSqlService sqlService,
        NpgsqlConnection? connection);

    protected static double ExtractDoubleValue(object? obj)
    {
        return obj is null or DBNull
            ? double.NaN
            : Convert.ToDouble(obj);
    }

    #endregion Основная логика

    /// <summary>
    /// Option labels are appended after the labels the strategy already set; an empty dictionary
    /// leaves the series untouched.
    /// </summary>
    private void EnrichLabels(MetricStrategyOptions options, IEnumerable<TimeSeries> metrics)
    {
        if (options.Labels.Any() == false)
        {
            return;
        }

        // Select is deferred, so each AddRange below runs it again and every series gets its own
        // new Label objects instead of sharing them.
        var additionalLabels = options.Labels.Select(x => new Label { Name = x.Key, Value = x.Value });

        foreach (TimeSeries metric in metrics)
        {
            metric.Labels.AddRange(additionalLabels);
        }
    }

    #region Logging

    protected Task LogBegin(LogOptions options)
    {
        var logEvent = StepLogGenerator.GetStepBegin(options, ProcessMetricsStepName);
        logEvent.AdditionalMessages!.Add("metricName", GetMetricName());

        return _eventLogger.SendLog(options, logEvent);
    }

    protected Task LogComplete(LogOptions options, TimeSpan stepTimeElapsed)
    {
        var logEvent = StepLogGenerator.GetStepComplete(options, ProcessMetricsStepName, stepTimeElapsed);
        logEvent.AdditionalMessages!.Add("metricName", GetMetricName());

        return _eventLogger.SendLog(options, logEvent);
    }

    protected Task LogTraceException(LogOptions options, Exception ex)
    {
        string errorMasage = ex.GetMessageForLog(LogLevel.Trace);

        var logEvent = StepLogGenerator.GetStepException(options, ProcessMetricsStepName, errorMasage);
        logEvent.AdditionalMessages!.Add("metricName", GetMetricName());

        return _eventLogger.SendLog(options, logEvent);
    }

    protected Task LogException(LogOptions options, Exception ex, TimeSpan stepTimeElapsed)
    {
        string errorMasage = ex.GetMessageForLog(LogLevel.Error);

        var logEvent = StepLogGenerator.GetStepException(options, ProcessMetricsStepName, errorMasage, stepTimeElapsed);
        logEvent.AdditionalMessages!.Add("metricName", GetMetricName());

        return _eventLogger.SendLog(options, logEvent);
    }

    protected Task LogFail(LogOptions options, TimeSpan stepTimeElapsed)
    {
        LogEvent logEvent = StepLogGenerator.GetStepFail(
            options,
            ProcessMetricsStepName,
            stepTimeElapsed);
        logEvent.AdditionalMessages!.Add("metricName", GetMetricName());

        return _eventLogger.SendLog(options, logEvent);
    }

    #endregion
}
