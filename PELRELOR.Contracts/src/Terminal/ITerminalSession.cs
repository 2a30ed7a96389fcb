/*
 * Contract for a disposable terminal session that starts at a size (120 by 30 by default), accepts
 * written input, resizes, and raises an event for output.
 */
namespace PELRELOR.Contracts.Terminal;

public interface ITerminalSession : IDisposable
{
    event EventHandler<TerminalOutputEventArgs>? OutputReceived;

    bool IsRunning { get; }

    void Start(int columns = 120, int rows = 30);

    void Write(string data);

    void Resize(int columns, int rows);
}
