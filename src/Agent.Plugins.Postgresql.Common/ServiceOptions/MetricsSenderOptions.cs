/*
 * Adds the batch size, the per-batch write timeout and the bounds of the retry backoff.
 */
namespace Agent.Plugins.Postgresql.Common.ServiceOptions;

public class MetricsSenderOptions : LogOptions
{
	public int SendMetricsBatchSize { get; set; } 
	public TimeSpan WriteTimeout { get; set; }
	public TimeSpan WriteMinBackoff { get; set; }
	public TimeSpan WriteMaxBackoff { get; set; }
}
