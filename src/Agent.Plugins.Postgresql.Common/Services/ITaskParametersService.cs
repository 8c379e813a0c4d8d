using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.Common.Services
{
    /// <summary>
    /// Service for task parameter validation.
    /// </summary>
    public interface ITaskParametersService
    {
        /// <summary>
        /// Validates task parameters.
        /// </summary>
        /// <param name="options">Options for the logger.</param>
        /// <param name="taskParameters">Task parameters.</param>
        /// <param name="variables">Variables from the task parameters JSON.</param>
        Task ValidateTaskParameters<T>(LogOptions options, T taskParameters, IDictionary<string, object>? variables) where T : class, new();
    }
}
