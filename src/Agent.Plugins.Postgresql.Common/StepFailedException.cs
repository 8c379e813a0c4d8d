namespace Agent.Plugins.Postgresql.Common;

/// <summary>
/// Thrown by a step once it has logged its own failure; the message names the step.
/// </summary>
public class StepFailedException : Exception
{
    public StepFailedException(string stepName) : base($"Step '{stepName}' failed.")
    {
    }
}
