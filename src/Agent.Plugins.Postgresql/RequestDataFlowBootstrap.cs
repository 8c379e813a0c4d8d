/*
 * Registers the PostgreSQL request data flow task with the plugin host. PluginTask pairs a display
 * name and a command with the strategy type. RegisterServiceProvider applies the Mapster profile
 * to the global config and registers the strategy, validator, shared services, event and metric
 * processors, HTTP clients and Settings. The strategy and its dependencies can only be resolved
 * from the container after this method has run on the collection.
 */
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.Common.Services.Implementation;
using Agent.Plugins.Postgresql.RequestDataFlow.Configuration.MapperProfiles;
using Agent.Plugins.Postgresql.RequestDataFlow.Models;
using Agent.Plugins.Postgresql.RequestDataFlow.Services.Implementation;
using Agent.Plugins.Postgresql.RequestDataFlow.Validator;
using Mapster;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Models;
using FluentValidation;
using Agent.Plugins.Postgresql.RequestDataFlow.Services;
using Agent.Plugins.Postgresql.Common.HttpServices.Implementation;
using Agent.Plugins.Postgresql.Common.HttpServices;

namespace Agent.Plugins.Postgresql
{
    /// <summary>
    /// Class - `RequestDataFlowBootstrap`, Инициализатор задания плагина - RequestDataFlow
    /// </summary>
    public class RequestDataFlowBootstrap : IPluginTaskBootstrap
    {
        private static string Name => "PostgreSQL Request Data Flow";
        /// <summary>
        /// Command is handed to PluginTask together with the strategy type; the performance-metrics
        /// bootstrap uses postgreSqlPerformanceMetrics instead.
        /// </summary>
        private static string Command => "postgreSqlRequest";

        /// <summary>
        /// Данные об исполняемом задании
        /// </summary>
        public PluginTask PluginTask => new(Name, Command, typeof(RequestDataFlow.PluginTaskStrategy));

        /// <summary>
        /// Метод регистрации сервисов в IoC контейнере
        /// </summary>
        /// <param name="services">IoC контейнер</param>
        /// <param name="configuration">Конфигурация</param>
        public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
        {
            // The profile is applied to the process-wide global Mapster config, so it also affects
            // mappings made by code outside this task.
            TypeAdapterConfig.GlobalSettings.Apply(new TaskParametersProfile());

            // Transient gives a new strategy on every resolve; the scoped services it receives are
            // shared within one scope.
            services.AddTransient<RequestDataFlow.PluginTaskStrategy>();
            services.AddScoped<IValidator<TaskParameters>, TaskParametersValidator>();

            services.AddScoped<IEventLoggerService, EventLoggerService>();
            services.AddScoped<ITaskParametersService, TaskParametersService>();
            services.AddScoped<IResourceEventSender, ResourceEventSender>();
            services.AddScoped<IMetricSenderService, MetricSenderService>();
            services.AddScoped<IRawSqlService, RawSqlService>();

            // RequestDataFlow
            services.AddScoped<IEventProcessorService, EventProcessorService>();
            // These processors are specific to this task; the performance-metrics bootstrap
            // registers a metric strategy factory in their place.
            services.AddScoped<IMetricsProcessorService, MetricsProcessorService>();

            // Http
            services.AddScoped<IMetricCollectorApiHttpService, MetricCollectorApiHttpService>();
            services.AddScoped<IStreamDataCollectorApiHttpService, StreamDataCollectorApiHttpService>();

            // Binds the whole configuration, not a section, to Settings as options.
            services.Configure<Settings>(configuration);
        }
    }
}
