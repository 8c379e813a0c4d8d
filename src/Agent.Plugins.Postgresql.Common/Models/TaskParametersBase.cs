/*
 * Common connection and run parameters for plugin tasks, each with a default, plus a way to get
 * them as a dictionary for logging with sensitive or noisy entries removed.
 */
using Agent.Plugins.Postgresql.Common.Configuration;
using System.Text.Json;
using Monq.Plugins.Abstractions.Extensions;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using Npgsql;

namespace Agent.Plugins.Postgresql.Common.Models;

public abstract class TaskParametersBase
{
	/// <summary>
	/// Holds camelCase names such as "password" and "syncUuid"; it is protected and mutable so
	/// derived parameter types can add their own names.
	/// </summary>
	protected List<string> HiddenFromLogParameters = new()
	{
		JsonNamingPolicy.CamelCase.ConvertName(nameof(SyncUuid)),
		JsonNamingPolicy.CamelCase.ConvertName(nameof(CancellationToken)),
		JsonNamingPolicy.CamelCase.ConvertName(nameof(Username)),
		JsonNamingPolicy.CamelCase.ConvertName(nameof(Password))
	};

	public Guid SyncUuid { get; set; } = Guid.Empty;
	public LogLevel ConsoleSyncLogLevel { get; set; } = LogLevel.Error;
	public string StreamId { get; set; } = string.Empty;
	public string StreamKey { get; set; } = string.Empty;
	public string Username { get; set; } = string.Empty;
	public string Password { get; set; } = string.Empty;
	public string Host { get; set; } = string.Empty;
	public int Port { get; set; } = CommonConstants.DefaultParameterValues.Port;
	public SslMode SslMode { get; set; } = SslMode.Prefer;
	public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
	public long UserspaceId { get; set; }
	
	/// <summary>
	/// Converts the object with the ToDictionary extension and drops keys that match
	/// HiddenFromLogParameters exactly and case-sensitively, so entries are removed only when the
	/// produced keys are camelCase.
	/// </summary>
	public IDictionary<string, object> GetParametersToLog()
		=> this.ToDictionary()
			.Where(x => !HiddenFromLogParameters.Contains(x.Key))
			.ToDictionary(x => x.Key, x => x.Value);
}
