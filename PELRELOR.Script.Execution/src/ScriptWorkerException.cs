/*
 * Carries a failure kind, an optional numeric limit and an optional work folder with an I/O-style
 * exception.
 */
namespace PELRELOR.Script.Execution;

/// <summary>Host-side launcher, protocol, cleanup, or cumulative-output failure.</summary>
public sealed class ScriptWorkerException : IOException
{
    public ScriptWorkerException(
        ScriptFailureKind kind,
        string message,
        long limit = 0,
        Exception? innerException = null,
        string? workFolder = null) : base(message, innerException)
    {
        Kind = kind;
        // Limit stays 0 unless the caller passes one.
        Limit = limit;
        WorkFolder = workFolder;
    }

    public ScriptFailureKind Kind { get; }
    public long Limit { get; }
    public string? WorkFolder { get; }
}
