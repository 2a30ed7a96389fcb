/*
 * Adapts the Avalonia shell view model to the control service by giving it a private workspace
 * that reads the shell's documents, ports, senders and macros. Each query reads the shell at call
 * time and returns a new array, so callers get a snapshot. Sessions wrap connected serial
 * documents in delegates for reading transcripts, checking state, sending and closing.
 */
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Services;

public sealed class AvaloniaPelrelorControlSurface : PelrelorControlService
{
    public AvaloniaPelrelorControlSurface(PELRELOR.Contracts.UI.IUiDispatcher dispatcher, AvaloniaShellVM shell) : base(dispatcher, new Workspace(shell)) { }

    private sealed class Workspace(AvaloniaShellVM shell) : IPelrelorControlWorkspace
    {
        public MacroDlgVM Macros => shell.Macros;
        public IReadOnlyList<COMPortVM> GetSerialPorts()
        {
            // Ports from live local-connection documents are kept if open, currently detected, or,
            // off Windows, if their device path exists as a file; all detected ports are then
            // appended.
            var detected = shell.PortExplorer.AllPorts;
            return shell.Documents
                .Where(item => !item.IsDisposed).Select(item => item.Source).OfType<LocalConnectionVM>().Select(source => ((SerialDataDocumentVM)source).PortVM).OfType<COMPortVM>()
                .Where(port => port.IsPortOpen || detected.Contains(port) || (!OperatingSystem.IsWindows() && File.Exists(port.PortName)))
                .Concat(detected)
                .ToArray();
        }
        public IReadOnlyList<PelrelorControlSession> GetSessions() => shell.Documents
            .Where(document => !document.IsDisposed && document.Source is IConnectedSerialDocument).Select(document =>
            {
                var connection = (IConnectedSerialDocument)document.Source;
                // The boolean picks the hex or plain transcript; closing disconnects an owning
                // connection or leaves a guest one, and the co-trace is passed only for local
                // connections, otherwise null.
                return new PelrelorControlSession(connection.PortVM, shell.SelectedDocument == document, hex => hex ? document.HexTranscript : document.Transcript,
                    () => connection.Connected, bytes => connection.InputDataToPortAsync(bytes), async () =>
                    {
                        if (connection is LocalConnectionVM owner) await owner.DisconnectAsync();
                        else if (connection is LocalCoTraceGuestVM guest) await guest.LeaveAsync(default);
                    }, document, (connection as LocalConnectionVM)?.CoTrace);
            }).ToArray();
        /// <summary>
        /// Only each sender's Common part is exposed.
        /// </summary>
        public IReadOnlyList<DataSenderVM> GetDataSenders() => shell.Senders.Select(sender => sender.Common).ToArray();
        public IReadOnlyList<IPelrelorCoTraceSession> GetCoTraceSessionsForShutdown() => shell.GetOwnedCoTraceSessions();
        public async Task ConnectSerialAsync(COMPortVM port, CancellationToken token) => await shell.ConnectSerialPortAsync(port, token);
        public Task DisconnectSerialAsync(COMPortVM port, CancellationToken token)
        {
            // Cancellation is checked first, so a cancelled token raises
            // OperationCanceledException instead of the InvalidOperationException below.
            token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("The port has no workspace-owned session; close it through its owner.");
        }
    }
}
