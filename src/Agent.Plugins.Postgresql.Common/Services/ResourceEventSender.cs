/*
 * Sends a collection of resources to the stream data collector as labelled events in fixed-size
 * batches, inside a sendEvents step logged as begin, complete, exception and fail. When the
 * console threshold is Trace, the whole collection is also logged as indented JSON before sending.
 * Batches go out one at a time with no retry, so the first failure stops the rest. Batches already
 * sent remain sent, and the caller gets StepFailedException.
 */
using System.Diagnostics;
using System.Text.Json;
using Agent.Plugins.Postgresql.Common.Configuration;
using Agent.Plugins.Postgresql.Common.HttpServices;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Agent.Plugins.Postgresql.Common.Services;

public class ResourceEventSender : IResourceEventSender
{
	private const string StepName = "sendEvents";
	private readonly IEventLoggerService _eventLogger;
	private readonly IStreamDataCollectorApiHttpService _streamDataCollectorApiHttpService;

	public ResourceEventSender(IEventLoggerService logger, IStreamDataCollectorApiHttpService streamDataCollectorApiHttpService)
	{
		_eventLogger = logger;
		_streamDataCollectorApiHttpService = streamDataCollectorApiHttpService;
	}

	public async Task SendResourceEvents<TResource>(ResourceEventSenderOptions options, IEnumerable<TResource> resources)
	{
		var timer = Stopwatch.StartNew();
		try
		{
			await LogBegin(options);
			// An empty collection sends nothing but the step is still logged as complete.
			if (resources.Any())
			{
				// Only an exact Trace threshold triggers the console dump; the LogEvent built
				// there keeps its default level, Trace.
				if (options.ConsoleSyncLogLevel == LogLevel.Trace)
				{
					await SendResourceEventsToConsole(options, resources);
				}
			
				await SendResourceEventsToCollector(options, resources.ToList());
			}
			await LogComplete(options, timer.Elapsed);
			return;
		}
		catch (Exception e)
		{
			await LogException(options, e, timer.Elapsed);
		}
		await LogFail(options, timer.Elapsed);
		throw new StepFailedException(StepName);
	}
	
	private async Task SendResourceEventsToConsole<TResource>(ResourceEventSenderOptions options, IEnumerable<TResource> resources)
	{
		var jsonOptions = CommonConstants.DefaultJsonSerializerOptions;
		jsonOptions.WriteIndented = true;
		var resourcesJson = JsonSerializer.Serialize(resources, jsonOptions);
		
		// StepName becomes the "message" entry, and the serialized resources are stored under
		// "resources" as a JSON string.
		var eventLog = new LogEvent(options, StepName);
		eventLog.AdditionalMessages.Add("resources", resourcesJson);
		await _eventLogger.SendLog(options, eventLog);
	}

	private async Task SendResourceEventsToCollector<TResource>(ResourceEventSenderOptions options, List<TResource> resources)
	{
		var totalCount = resources.Count();
		var startRecordNum = 0;
		while (startRecordNum < totalCount)
		{
			var count = totalCount - startRecordNum;
			// Example: 250 resources with batch size 100 send GetRange(0,100), (100,100) and
			// (200,50); the start then reaches 300 and the loop ends.
			var resourcesPart = resources.GetRange(startRecordNum, Math.Min(count, options.SendEventsBatchSize));
			var resourceEvent = new RequestDataEvent<TResource>(options, resourcesPart, options.Labels);
			// Each push carries a list holding one event, and every event shares the same Labels
			// dictionary instance from the options.
			await _streamDataCollectorApiHttpService.PushEvents(options.StreamKey, new() { resourceEvent }, options.UserspaceId, options.CancellationToken);
			startRecordNum += options.SendEventsBatchSize;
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
}
