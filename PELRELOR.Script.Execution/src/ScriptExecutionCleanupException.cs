namespace PELRELOR.Script.Execution;

/// <summary>Reports execution failure and owned-launcher cleanup without losing either cause.</summary>
public sealed class ScriptExecutionCleanupException : AggregateException
{
    /// <summary>
    /// Keeps both the execution failure and the cleanup failure as inner exceptions.
    /// </summary>
    public ScriptExecutionCleanupException(IEnumerable<Exception> errors) : base(
        "Script execution or owned cleanup failed.",
        errors)
    {
    }
}
