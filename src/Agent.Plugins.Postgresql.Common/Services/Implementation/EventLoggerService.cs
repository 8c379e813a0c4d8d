/*
 * Writes log events to the injected logger as indented JSON and drops events below the run's
 * console threshold; SendLog does its work synchronously and returns a finished task.
 */
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using System.Text.Json;
using Agent.Plugins.Postgresql.Common.Configuration;
using Agent.Plugins.Postgresql.Common.Models;
using Microsoft.Extensions.Logging;

namespace Agent.Plugins.Postgresql.Common.Services.Implementation;

public class EventLoggerService : IEventLoggerService
{
	private readonly ILogger<EventLoggerService> _logger;

	public EventLoggerService(ILogger<EventLoggerService> logger)
	{
		_logger = logger;
	}

	public Task SendLog(LogOptions options, LogEvent logEvent)
	{
		PushLogEventToConsole(options, logEvent);
		return Task.CompletedTask;
	}

	private void PushLogEventToConsole(LogOptions options, LogEvent logEvent)
	{
		// LogLevel ordering runs Trace < Debug < Information < Warning < Error < Critical < None:
		// with threshold Warning an Information event is dropped and an Error event is written.
		if (options.ConsoleSyncLogLevel > logEvent.Level)
		{
		    return;
		}
		var jsonOptions = CommonConstants.DefaultJsonSerializerOptions;
		jsonOptions.WriteIndented = true;
		var eventJson = JsonSerializer.Serialize<object>(logEvent, jsonOptions);
		// Every event that passes the threshold is written at Information level, whatever its own
		// Level is.
		_logger.LogInformation(eventJson);
	}
}
