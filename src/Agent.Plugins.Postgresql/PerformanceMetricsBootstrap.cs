/*
 * Registers the PostgreSQL performance-metrics task with the plugin host. PluginTask pairs a
 * display name and a command with the strategy type. RegisterServiceProvider applies the Mapster
 * profile to the global config and registers the strategy, validator, shared services, metric
 * strategy factory, HTTP clients and Settings. The strategy and its dependencies can only be
 * resolved from the container after this method has run on the collection.
 */
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.Services;
using Agent.Plugins.Postgresql.Common.Services.Implementation;
using Agent.Plugins.Postgresql.PerformanceMetrics.Configuration.MapperProfiles;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using Agent.Plugins.Postgresql.PerformanceMetrics.Services.Implementation;
using Agent.Plugins.Postgresql.PerformanceMetrics.Validator;
using Mapster;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Models;
using FluentValidation;
using Agent.Plugins.Postgresql.PerformanceMetrics.Services;
using Agent.Plugins.Postgresql.Common.HttpServices;
using Agent.Plugins.Postgresql.Common.HttpServices.Implementation;

namespace Agent.Plugins.Postgresql
{
    /// <summary>
    /// Class - `PerformanceMetricsBootstrap`, Инициализатор задания плагина - PerformanceMetrics
    /// </summary>
    public class PerformanceMetricsBootstrap : IPluginTaskBootstrap
    {
        private static string Name => "PostgreSQL Performance Metrics";
        /// <summary>
        /// Command is handed to PluginTask together with the strategy type; the request data flow
        /// bootstrap uses a different command, postgreSqlRequest.
        /// </summary>
        private static string Command => "postgreSqlPerformanceMetrics";

        /// <summary>
        /// Данные об исполняемом задании
        /// </summary>
        public PluginTask PluginTask => new(Name, Command, typeof(PerformanceMetrics.PluginTaskStrategy));

        /// <summary>
        /// Метод регистрации сервисов в IoC контейнере
        /// </summary>
        /// <param name="services">IoC контейнер</param>
        /// <param name="configuration">Конфигурация</param>
        public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
        {
            // GlobalSettings is process-wide, so this profile affects every Mapster adapt call
            // that uses the global config, and each call to this method applies it again.
            TypeAdapterConfig.GlobalSettings.Apply(new TaskParametersProfile());

            // Transient gives a new strategy on every resolve, while its scoped dependencies below
            // are shared within one scope.
            services.AddTransient<PerformanceMetrics.PluginTaskStrategy>();

            services.AddScoped<IValidator<TaskParameters>, TaskParametersValidator>();

            // The same five common services are registered by the request data flow bootstrap; if
            // both run on one collection, a single-service resolve returns the later registration.
            services.AddScoped<IEventLoggerService, EventLoggerService>();
            services.AddScoped<ITaskParametersService, TaskParametersService>();
            services.AddScoped<IResourceEventSender, ResourceEventSender>();
            services.AddScoped<IMetricSenderService, MetricSenderService>();
            services.AddScoped<IRawSqlService, RawSqlService>();

            // Services
            services.AddScoped<IMetricStrategyFactory, MetricStrategyFactory>();
            // Http
            services.AddScoped<IMetricCollectorApiHttpService, MetricCollectorApiHttpService>();
            services.AddScoped<IStreamDataCollectorApiHttpService, StreamDataCollectorApiHttpService>();
            
            // Binds the whole configuration, not a section, to Settings as options.
            services.Configure<Settings>(configuration);
        }
    }
}
