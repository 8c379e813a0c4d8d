/*
 * Builds Mapster mapping rules that copy one TaskParameters object into the separate option
 * objects each service reads. LogOptions and RawSqlConnectionOptions rely only on Mapster's
 * default matching of same-named properties. The other targets also pull values out of the nested
 * SendAsEvents, SendAsMetrics and QueryResponseTimeMetric sections.
 */
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Agent.Plugins.Postgresql.RequestDataFlow.Models;
using Agent.Plugins.Postgresql.RequestDataFlow.ServiceOptions;
using Mapster;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Configuration.MapperProfiles;

public class TaskParametersProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<TaskParameters, LogOptions>();

        config.NewConfig<TaskParameters, RawSqlConnectionOptions>();

        config.NewConfig<TaskParameters, ResourceEventSenderOptions>()
            .Map(dst => dst.SendEventsBatchSize, src => src.SendAsEvents.BatchSize)
            .Map(dst => dst.Labels, src => src.SendAsEvents.Labels);

        // Explicit Map calls are needed because these source values sit in nested sections or have
        // different names, such as ValueColumn becoming ValueColumnName.
        config.NewConfig<TaskParameters, MetricsProcessorOptions>()
            .Map(dst => dst.ValueColumnName, src => src.SendAsMetrics.TableConversion.ValueColumn)
            .Map(dst => dst.MetricNameSuffix, src => src.SendAsMetrics.MetricNameSuffix)
            .Map(dst => dst.Labels, src => src.SendAsMetrics.Labels)
            .Map(dst => dst.LabelColumnNames, src => src.SendAsMetrics.TableConversion.LabelColumns);

        config.NewConfig<TaskParameters, TimeMetricsProcessorOptions>()
            .Map(dst => dst.Labels, src => src.QueryResponseTimeMetric.Labels);

        config.NewConfig<TaskParameters, MetricsSenderOptions>()
            .Map(dst => dst.SendMetricsBatchSize, src => src.SendAsMetrics.BatchSize)
            .Map(dst => dst.WriteTimeout, src => src.SendAsMetrics.WriteTimeout.ToTimeSpan())
            .Map(dst => dst.WriteMinBackoff, src => src.SendAsMetrics.WriteMinBackoff.ToTimeSpan())
            .Map(dst => dst.WriteMaxBackoff, src => src.SendAsMetrics.WriteMaxBackoff.ToTimeSpan());
    }
}
