/*
 * Validates task parameters inside a validateParams step. It logs the begin, converts the
 * variables dictionary, resolves a FluentValidation validator for the parameter type from the
 * service provider and runs it, then logs the completion. A validation failure produces a fail log
 * that lists the errors per property. Any other error is logged as an exception followed by a
 * plain fail log. Both paths end in StepFailedException.
 */
using System.Diagnostics;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions.Extensions;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Agent.Plugins.Postgresql.Common.Services.Implementation;

public class TaskParametersService : ITaskParametersService
{
	private const string StepName = "validateParams";
	private readonly IEventLoggerService _eventLogger;
	private readonly IServiceProvider _serviceProvider;

	public TaskParametersService(IEventLoggerService eventLogger,
		IServiceProvider serviceProvider)
	{
		_eventLogger = eventLogger;
		_serviceProvider = serviceProvider;
	}

	public async Task ValidateTaskParameters<T>(LogOptions options, T taskParameters, IDictionary<string, object> variables) where T : class, new()
	{
		var timer = Stopwatch.StartNew();
		try
		{
			await _eventLogger.SendLog(options, StepLogGenerator.GetStepBegin(options, StepName));
			variables.ToObject<T>(false);
			await Validate(options, taskParameters, timer);
			await _eventLogger.SendLog(options, StepLogGenerator.GetStepComplete(options, StepName, timer.Elapsed));
			return;
		}
		catch (Exception ex) when(ex is not StepFailedException)
		{
			var exceptionMessage = LogExtension.GetMessageForLog(ex, LogLevel.Error);
			var exceptionLog = StepLogGenerator.GetStepException(options, StepName, exceptionMessage, timer.Elapsed);
			await _eventLogger.SendLog(options, exceptionLog);
		}
		await _eventLogger.SendLog(options, StepLogGenerator.GetStepFail(options, StepName, timer.Elapsed, LogLevel.Error));
		throw new StepFailedException(StepName);
	}

	private async Task Validate<T>(LogOptions options, T taskParameters, Stopwatch timer) where T : class, new()
	{
		// Throws if no IValidator<T> is registered; the catch above reports that as an ordinary
		// exception.
		var validator = _serviceProvider.GetRequiredService<IValidator<T>>();
		var validationResult = validator.Validate(taskParameters);
		if (!validationResult.IsValid)
		{
			var failLog = StepLogGenerator.GetStepFail(options, StepName, timer.Elapsed, LogLevel.Error);
			// Errors are grouped by property and joined with commas, so two errors on Port become
			// one entry keyed Port that holds both messages separated by a comma.
			validationResult.Errors
				.GroupBy(x => x.PropertyName, x => x.ErrorMessage)
				.ToList()
				.ForEach(x => failLog.AdditionalMessages.Add(x.Key, string.Join(",", x)));
			await _eventLogger.SendLog(options, failLog);
			throw new StepFailedException(StepName);
		}
	}
}
