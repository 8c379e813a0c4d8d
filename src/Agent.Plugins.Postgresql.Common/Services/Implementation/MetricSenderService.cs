/*
 * Pushes a set of time series to the metric collector in fixed-size batches and wraps the run in
 * begin, complete, exception and fail step logs. PushMetrics materializes the input once, then
 * SendMetricsToCollector sends the batches in order. Each batch is retried with doubling backoff
 * until it succeeds, its own write timeout runs out or cancellation is requested. The first
 * failing batch stops the rest, while earlier batches stay sent, and the caller gets a
 * StepFailedException rather than the original error, which is only logged.
 */
using System.Diagnostics;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.HttpServices;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using PrometheusGrpc;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Agent.Plugins.Postgresql.Common.Services.Implementation;

public class MetricSenderService : IMetricSenderService
{
	private const string StepName = "sendMetrics";		
		
		private readonly IMetricCollectorApiHttpService _metricCollectorApiHttpService;
		private readonly IEventLoggerService _eventLogger;
		
		public MetricSenderService(
			IMetricCollectorApiHttpService metricCollectorApiHttpService,
			IEventLoggerService eventLogger)
		{
			_metricCollectorApiHttpService = metricCollectorApiHttpService;
			_eventLogger = eventLogger;
		}

		public async Task PushMetrics(MetricsSenderOptions options, IEnumerable<TimeSeries> metrics)
		{
			var timer = Stopwatch.StartNew();
			try
			{
				await LogBegin(options);
				
				var metricsList = metrics.ToList();
				await SendMetricsToCollector(options, metricsList);

				await LogComplete(options, timer.Elapsed);
				return;
			}
			catch (Exception ex)
			{
				// Errors from logging, from the collector or from cancellation all land here; the
				// original exception is logged at Error level and then replaced by
				// StepFailedException after the fail log.
				await LogException(options, ex, timer.Elapsed);
			}
			await LogFail(options, timer.Elapsed);
			throw new StepFailedException(StepName);
		}
		
		private async Task SendMetricsToCollector(MetricsSenderOptions options, List<TimeSeries> metricsList)
		{
			// Example: 250 metrics with batch size 100 give ceil(2.5) = 3 pages, starting at 0,
			// 100 and 200, and the last page holds min(50, 100) = 50 items.
			var pageCount = Math.Ceiling((double)metricsList.Count / options.SendMetricsBatchSize);
			var pageNumber = 0;
			while (pageNumber < pageCount)
			{
				var startRecordNumber = pageNumber * options.SendMetricsBatchSize;
				var batchSize =  Math.Min(metricsList.Count - startRecordNumber, options.SendMetricsBatchSize);
				var metricsPart = metricsList.GetRange(startRecordNumber , batchSize);
				
				// Each batch gets a fresh timer and starts again from the minimum backoff, so
				// WriteTimeout limits one batch, not the whole push.
				var timer = Stopwatch.StartNew();
				var delay = options.WriteMinBackoff;
				var sendSuccessful = false;
				Exception? lastException = null;
				
				while (timer.Elapsed < options.WriteTimeout && 
				       !options.CancellationToken.IsCancellationRequested &&
				       !sendSuccessful)
				{
					try
					{
						await _metricCollectorApiHttpService.PushMetrics(options.StreamKey, metricsPart, options.UserspaceId, options.CancellationToken);
						sendSuccessful = true;
					}
					catch (Exception ex)
					{
						lastException = ex;
						await LogTraceException(options, ex);
						// If cancellation is requested during the wait, Task.Delay throws and that
						// exception leaves the retry loop at once.
						await Task.Delay(delay, options.CancellationToken);
						// The backoff doubles up to the maximum: with a minimum of 1s and a
						// maximum of 5s the waits are 1, 2, 4, 5, 5 seconds.
						delay = delay * 2 > options.WriteMaxBackoff ? options.WriteMaxBackoff : delay * 2;
					}
				}
				if (!sendSuccessful)
				{
					// lastException is null when no attempt ran, for example with a zero timeout
					// or a token that was already cancelled, so TaskCanceledException is thrown
					// instead.
					throw lastException ?? new TaskCanceledException();
				}

				lastException = null;
				pageNumber++;
			}
		}
		
		private async Task LogBegin(LogOptions options)
		{
			var stepBeginLog = StepLogGenerator.GetStepBegin(options, StepName);
			await _eventLogger.SendLog(options, stepBeginLog);
		}
		
		private async Task LogComplete(LogOptions options, TimeSpan stepTimeElapsed)
		{
			var stepCompleteLog = StepLogGenerator.GetStepComplete(options, StepName, stepTimeElapsed);
			await _eventLogger.SendLog(options, stepCompleteLog);
		}
		
		private async Task LogFail(LogOptions options, TimeSpan stepTimeElapsed)
		{
			var stepFailLog = StepLogGenerator.GetStepFail(options, StepName, stepTimeElapsed, LogLevel.Error);
			await _eventLogger.SendLog(options, stepFailLog);
		}
		
		private async Task LogException(LogOptions options, Exception ex, TimeSpan stepTimeElapsed)
		{
			var exceptionMessage = Extensions.LogExtension.GetMessageForLog(ex, LogLevel.Error);
			var exceptionLog = StepLogGenerator.GetStepException(options, StepName, exceptionMessage, stepTimeElapsed);
			await _eventLogger.SendLog(options, exceptionLog);
		}
		
		/// <summary>
		/// Each failed attempt is logged with a Trace-level message and no elapsed time, unlike the
		/// Error-level log for the whole step.
		/// </summary>
		private Task LogTraceException(LogOptions options, Exception ex)
		{
			var exceptionMessage = Extensions.LogExtension.GetMessageForLog(ex, LogLevel.Trace);
			var exceptionLog = StepLogGenerator.GetStepException(options, StepName, exceptionMessage, null);
			return _eventLogger.SendLog(options, exceptionLog);
		}
}
