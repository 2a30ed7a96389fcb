/*
 * Holds a script's output bytes, the captured console text and the worker process ID. The bytes
 * are copied on the way in and on the way out.
 */
namespace PELRELOR.Script.Execution;

public sealed class ScriptPacketResult
{
    private readonly byte[] _output;
    public int OutputLength => _output.Length;
    public byte[] GetOutputCopy() => (byte[])_output.Clone();
    public string StandardOutput { get; }
    public string StandardError { get; }
    public int WorkerProcessId { get; }

    internal ScriptPacketResult(
        byte[] output,
        string stdout,
        string stderr,
        int processId)
    {
        // Cloned so the caller's array cannot change the stored output later.
        _output = (byte[])output.Clone();
        StandardOutput = stdout;
        StandardError = stderr;
        WorkerProcessId = processId;
    }
}
