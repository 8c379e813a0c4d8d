/*
 * Adds a format check on four duration strings to the base parameter rules: scrape timeout, write
 * timeout and both write backoffs must each give a value from ToTimeSpan, or validation reports
 * "incorrect timeout format".
 */
using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.Validator;
using Agent.Plugins.Postgresql.PerformanceMetrics.Models;
using FluentValidation;

namespace Agent.Plugins.Postgresql.PerformanceMetrics.Validator
{
    /// <summary>
    /// Валидатор параметров таски для плагина Postgresql.PerformanceMetrics.
    /// </summary>
    public class TaskParametersValidator : TaskParametersBaseValidator<TaskParameters>
    {
        /// <inheritdoc />
        public TaskParametersValidator()
        {
            // Each rule checks only that the string parses; no rule compares values, such as the
            // minimum backoff against the maximum.
            RuleFor(taskParam => taskParam.ScrapeTimeout)
                .Must(x => x.ToTimeSpan().HasValue).WithMessage("incorrect timeout format");

            RuleFor(taskParam => taskParam.WriteTimeout)
                .Must(x => x.ToTimeSpan().HasValue).WithMessage("incorrect timeout format");

            RuleFor(taskParam => taskParam.WriteMinBackoff)
                .Must(x => x.ToTimeSpan().HasValue).WithMessage("incorrect timeout format");

            RuleFor(taskParam => taskParam.WriteMaxBackoff)
                .Must(x => x.ToTimeSpan().HasValue).WithMessage("incorrect timeout format");
        }
    }
}
