/*
 * Opens Npgsql connections from option fields and runs raw SQL on them, wrapping each operation in
 * begin, complete, exception and fail step logs. Connect returns an open connection that the
 * caller then owns. ExecuteQuery reads the whole result into memory and returns it together with
 * the column schema and the timing. Any error is logged and rethrown as a StepFailedException that
 * carries the step name, not the original exception.
 */
using System.Diagnostics;
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Npgsql;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Agent.Plugins.Postgresql.Common.Services.Implementation;

public class RawSqlService : IRawSqlService
{
	private const string ConnectStepName = "dbConnect";
	private const string ExecuteQueryStepName = "executeQuery";
	private readonly IEventLoggerService _eventLogger;
		
	public RawSqlService(IEventLoggerService eventLogger)
	{
		_eventLogger = eventLogger;
	}

	/// <summary>
	/// Opens a new unpooled connection for each call, so closing it ends the session. The step is
	/// logged complete before the connection opens, so an open failure logs complete, then
	/// exception and fail.
	/// </summary>
	public async Task<NpgsqlConnection> Connect(RawSqlConnectionOptions options)
	{
		var connectTimer = Stopwatch.StartNew(); 
		try
		{
			await LogBegin(options, ConnectStepName);
				
			var connectionString = GetConnectionString(options);
			var connection = new NpgsqlConnection(connectionString);
			await LogComplete(options, ConnectStepName, connectTimer.Elapsed);
			await connection.OpenAsync(options.CancellationToken);
			return connection;
		}
		catch (Exception e)
		{
			await LogException(options, e, ConnectStepName, connectTimer.Elapsed);
		}
		await LogFail(options, ConnectStepName, connectTimer.Elapsed);
		throw new StepFailedException(ConnectStepName);
	}

	/// <summary>
	/// Needs a connection that is already open, such as one returned by Connect; LogOptions is used
	/// only for the step logs.
	/// </summary>
	public async Task<Models.ExecuteRawQueryResult> ExecuteQuery(LogOptions options, NpgsqlConnection connection, string sqlQuery)
	{
		var timer = Stopwatch.StartNew(); 
		try
		{
			await LogBegin(options, ExecuteQueryStepName);
			
			var rows = new List<object[]>();
			// result.Result refers to the same rows list, so rows added below appear in the result
			// without assigning it again.
			var result = new Models.ExecuteRawQueryResult()
			{
				Result = rows
			};
			
			// Started after the begin log, so ResponseTime covers only running the command and
			// reading rows, while the step timer also counts the logging.
			var queryTimer = Stopwatch.StartNew();
			await using var cmd = new NpgsqlCommand(sqlQuery, connection);
			await using var reader = await cmd.ExecuteReaderAsync();
			
			// The schema is read before any row, so a SELECT that matches nothing still fills
			// ColumnSchema and leaves Result empty.
			result.ColumnSchema = await reader.GetColumnSchemaAsync();
			while (await reader.ReadAsync())
			{
				// Each row becomes an object array sized to the column count, and GetValues fills
				// SQL NULLs with DBNull.Value.
				var rowValues = new object[reader.FieldCount];
				reader.GetValues(rowValues);
				rows.Add(rowValues);
			}
			
			// All rows are buffered before the method returns, and the await using declarations
			// dispose the reader and the command on exit, so the result holds no live reader.
			result.ResponseTime = queryTimer.Elapsed;
			await LogComplete(options, ExecuteQueryStepName, timer.Elapsed);
			return result;
		}
		catch (Exception e)
		{
			// The connection is left open here and stays with the caller even after a failed
			// query.
			await LogException(options, e, ExecuteQueryStepName, timer.Elapsed);
		}
    	await LogFail(options, ExecuteQueryStepName, timer.Elapsed);
    	throw new StepFailedException(ExecuteQueryStepName);
	}
    
	private async Task LogBegin(LogOptions options, string stepName)
	{
		var stepBeginLog = StepLogGenerator.GetStepBegin(options, stepName);
		await _eventLogger.SendLog(options, stepBeginLog);
	}
		
	private async Task LogComplete(LogOptions options, string stepName, TimeSpan stepTimeElapsed)
	{
		var stepCompleteLog = StepLogGenerator.GetStepComplete(options, stepName, stepTimeElapsed);
		await _eventLogger.SendLog(options, stepCompleteLog);
	}
	
	private async Task LogException(LogOptions options, Exception ex, string stepName, TimeSpan stepTimeElapsed)
	{
		var exceptionMessage = LogExtension.GetMessageForLog(ex, LogLevel.Error);
		var exceptionLog = StepLogGenerator.GetStepException(options, stepName, exceptionMessage, stepTimeElapsed);
		await _eventLogger.SendLog(options, exceptionLog);
	}
	
	private async Task LogFail(LogOptions options, string stepName, TimeSpan stepTimeElapsed)
	{
		var stepFailLog = StepLogGenerator.GetStepFail(options, stepName, stepTimeElapsed, LogLevel.Error);
		await _eventLogger.SendLog(options, stepFailLog);
	}
		
	/// <summary>
	/// Copies each option field into the builder, so the password ends up in the returned string.
	/// </summary>
	private string GetConnectionString(RawSqlConnectionOptions options)
	{
		var opt = new NpgsqlConnectionStringBuilder
		{
			Host = options.Host,
			Port = options.Port,
			Username = options.Username,
			Password = options.Password,
			Database = options.DbName,
			SslMode = options.SslMode,
			Pooling = false
		};
		return opt.ConnectionString;
	}
}
