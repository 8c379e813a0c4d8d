/*
 * Adds rules on top of the base task parameter validator: a database name and query are required,
 * both batch sizes and the metric value column must be non-empty, and the metric send limit must
 * be positive.
 */
using Agent.Plugins.Postgresql.RequestDataFlow.Models;
using Agent.Plugins.Postgresql.Common.Validator;
using FluentValidation;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Validator
{
    public class TaskParametersValidator : TaskParametersBaseValidator<TaskParameters>
    {
        public TaskParametersValidator()
        {
            RuleFor(taskParam => taskParam.DbName).NotEmpty();
            RuleFor(taskParam => taskParam.Query).NotEmpty();
            // Event settings and metric settings are both checked, whichever SendAs mode is
            // chosen.
            RuleFor(taskParam => taskParam.SendAsEvents.BatchSize).NotEmpty();
            RuleFor(taskParam => taskParam.SendAsMetrics.BatchSize).NotEmpty();
            RuleFor(taskParam => taskParam.SendAsMetrics.TableConversion.ValueColumn).NotEmpty();
            // A limit of 0 or any negative value fails.
            RuleFor(taskParam => taskParam.SendAsMetrics.TableConversion.MetricSendLimit).InclusiveBetween(1, int.MaxValue);
        }
    }
}
