/*
 * Keeps the failure of the main operation together with a later failure to delete its temporary
 * file.
 */
namespace PELRELOR.Common.IO;

/// <summary>Preserves the primary failure and an incomplete cleanup failure.</summary>
public sealed class PhysicalFileCleanupException : AggregateException
{
    public Exception OperationFailure { get; }
    public Exception CleanupFailure { get; }

    public PhysicalFileCleanupException(Exception? operationFailure, Exception cleanupFailure)
        : base(Properties.CommonStrings.Com_TempFileCleanupFailed,
            operationFailure is null ? [cleanupFailure] : [operationFailure, cleanupFailure])
    {
        ArgumentNullException.ThrowIfNull(cleanupFailure);
        OperationFailure = operationFailure!;
        CleanupFailure = cleanupFailure;
    }
}
