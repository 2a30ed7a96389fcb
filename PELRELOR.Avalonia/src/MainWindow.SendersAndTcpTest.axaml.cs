/*
 * Handles the main window's sender and TCP test commands by delegating to the shell and the TCP
 * test document service, and shows failures through the dialog service. The shutdown flag is
 * checked before work starts and again after each await, so nothing opens and no error dialog
 * appears once shutdown has begun.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using ActiproSoftware.UI.Avalonia.Shell.Dialogs;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Avalonia.Views;
using PELRELOR.Infrastructure.Services;
using PELRELOR.ViewModel.ToolWindowViewModel;
using SkiaSharp;
using System;
using System.Threading.Tasks;
using PELRELOR.Avalonia.Properties;

namespace PELRELOR.Avalonia
{
    public partial class MainWindow : Window, ITerminableWorkspace
    {
        /// <summary>
        /// A sender is created only after saved senders finish loading. The saved-senders menu is
        /// cleared before it is refilled, so repeated rebuilds don't duplicate entries. Each menu
        /// item captures its own sender. A cancelled TCP test open is silently ignored only during
        /// shutdown or after file cancellation; any other cancellation is reported as an error.
        /// </summary>
        private async Task CreateSenderWindowAsync(bool hex) { if (_shuttingDown) return; try { await _shell.EnsureSendersLoadedAsync(); if (!_shuttingDown) _shell.CreateSender(hex); } catch (System.Exception ex) { if (!_shuttingDown) await _dialogs.ErrorAsync(Strings.Main_SenderErrorTitle, DiagnosticMessage(ex)); } } private void RebuildSavedSenderMenu() { if (this.FindControl<MenuItem>("SavedSendersMenu") is not { } menu) return; menu.Items.Clear(); foreach (var sender in _shell.Senders) { var item = new MenuItem { Header = sender.Common.Title }; item.Click += (_, _) => { if (!_shuttingDown) _shell.OpenSender(sender); }; menu.Items.Add(item); } } private async void OpenTcpTestClick(object? sender, RoutedEventArgs args) { if (_shuttingDown) return; try { await _tcpTestDocuments.OpenAsync(_fileCancellation.Token); } catch (OperationCanceledException) when (_shuttingDown || _fileCancellation.IsCancellationRequested) { } catch (System.Exception exception) { if (!_shuttingDown) await _dialogs.ErrorAsync(Strings.Main_TcpTest, DiagnosticMessage(exception)); } } 
    }
}
