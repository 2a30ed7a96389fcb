using System.Buffers;
using System.Buffers.Binary;
using PELRELOR.Script;
using System.Text.Json;
using System.Net.Sockets;

namespace PELRELOR.Script.Execution;

/// <summary>
/// Classification of a script execution failure.
/// </summary>
public enum ScriptFailureKind
{
    /// <summary>A bug in the user script itself.</summary>
    Script,

    /// <summary>The script completed its turn normally but produced no packet.</summary>
    NoResult,

    /// <summary>The packet or captured output exceeded the configured limit.</summary>
    OutputTooLarge,

    /// <summary>The per-packet runner process exited abnormally.</summary>
    RunnerFailed,

    /// <summary>The compiled executable, scan file, or install layout is missing or corrupt.</summary>
    RunnerDamaged,

    /// <summary>The host did not receive <c>Started</c> within the start timeout.</summary>
    StartTimedOut,

    /// <summary>The user script exceeded the configured execution time limit.</summary>
    TimedOut,

    /// <summary>The script wrote more diagnostic output than the safety limit allows.</summary>
    ConsoleOutputTooLarge,

    /// <summary>The configured scripts folder or a work folder could not be created or cleaned.</summary>
    WorkFolderUnusable
}

/// <summary>
/// Frame type tags for the worker protocol, stored as ushort; the numeric values are the wire
/// encoding, so renumbering breaks host and worker compatibility.
/// </summary>
internal enum WorkerFrame : ushort
{
    /// <summary>
    /// Values start at 1, so a zero tag never names a valid frame.
    /// </summary>
    Hello = 1,
    Begin = 2,
    Stage = 3,
    Input = 4,
    End = 5,
    /// <summary>
    /// A result is sent as ResultBegin, then Output frames, then ResultEnd.
    /// </summary>
    ResultBegin = 6,
    Output = 7,
    ResultEnd = 8,
    Error = 9,
    TcpProgress = 10
}
