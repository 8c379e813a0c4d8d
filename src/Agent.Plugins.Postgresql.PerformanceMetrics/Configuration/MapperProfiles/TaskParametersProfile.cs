using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Mapster;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.Configuration.MapperProfiles;

/// <summary>
/// Mapster mappings from task parameters to the option objects of each service.
/// </summary>
public class TaskParametersProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Mappings without rules copy only the members whose names match.
        config.NewConfig<TaskParameters, LogOptions>();

        config.NewConfig<TaskParameters, RawSqlConnectionOptions>();

        config.NewConfig<TaskParameters, MetricStrategyOptions>();

        config.NewConfig<TaskParameters, MetricsSenderOptions>()
            .Map(dst => dst.SendMetricsBatchSize, src => src.MaxSamplesPerSend)
            .Map(dst => dst.WriteTimeout, src => src.WriteTimeout.ToTimeSpan())
            .Map(dst => dst.WriteMinBackoff, src => src.WriteMinBackoff.ToTimeSpan())
            .Map(dst => dst.WriteMaxBackoff, src => src.WriteMaxBackoff.ToTimeSpan());
    }
}
