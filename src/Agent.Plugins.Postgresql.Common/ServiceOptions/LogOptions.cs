/*
 * Per-run settings shared by the logging and sender options: sync id, console log threshold,
 * stream key, userspace and cancellation, with the threshold defaulting to None.
 */
using Microsoft.Extensions.Logging;

namespace Agent.Plugins.Postgresql.Common.ServiceOptions;

public class LogOptions
{
	public Guid SyncUuid { get; set; } = Guid.Empty;
	public LogLevel ConsoleSyncLogLevel { get; set; } = LogLevel.None;
	public string StreamKey { get; set; } = string.Empty;
	public long UserspaceId { get; set; } = -1;
	public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
}
