/*
 * Adds the host, port, credentials, database name and SSL mode that RawSqlService turns into a
 * connection string; SslMode keeps the enum's default value.
 */
using Agent.Plugins.Postgresql.Common.Configuration;
using Npgsql;

namespace Agent.Plugins.Postgresql.Common.ServiceOptions;

public class RawSqlConnectionOptions : LogOptions
{
	public string Username { get; set; } = string.Empty;
	public string Password { get; set; } = string.Empty;
	public string Host { get; set; } = string.Empty;
	public int Port { get; set; } = CommonConstants.DefaultParameterValues.Port;
	public string DbName { get; set; } = string.Empty;
	public SslMode SslMode { get; set; }
}
