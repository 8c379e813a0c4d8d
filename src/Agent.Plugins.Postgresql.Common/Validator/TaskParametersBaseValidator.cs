using Agent.Plugins.Postgresql.Common.Models;
using FluentValidation;

namespace Agent.Plugins.Postgresql.Common.Validator;

/// <summary>
/// Rules for the common parameters that every task needs to connect and to send.
/// </summary>
public abstract class TaskParametersBaseValidator<T> : AbstractValidator<T> where T : TaskParametersBase
{
    protected TaskParametersBaseValidator()
    {
        RuleFor(taskParam => taskParam.Host).NotEmpty();
        RuleFor(taskParam => taskParam.Username).NotEmpty();
        RuleFor(taskParam => taskParam.StreamKey).NotEmpty();
    }
}
