/*
 * Contract that gives control code the workspace's serial ports, sessions, data senders and macro
 * dialog state, and lets it connect or disconnect a port. Implementers that do not override it
 * report no co-trace sessions at shutdown.
 */
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.Control;

/// <summary>Supplies the active serial ports, sessions, data senders, and macros.</summary>
public interface IPelrelorControlWorkspace
{
	IReadOnlyList<COMPortVM> GetSerialPorts();
	IReadOnlyList<PelrelorControlSession> GetSessions();
	IReadOnlyList<DataSenderVM> GetDataSenders();
	MacroDlgVM Macros { get; }
	Task ConnectSerialAsync(COMPortVM port, CancellationToken token);
	Task DisconnectSerialAsync(COMPortVM port, CancellationToken token);
	IReadOnlyList<IPelrelorCoTraceSession> GetCoTraceSessionsForShutdown() => Array.Empty<IPelrelorCoTraceSession>();
}
