/*
 * Hosts a log catalog for the shell's Logs, or shows nothing otherwise.
 */
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Views;

public sealed class LogsView : UserControl
{
    public LogsView() => DataContextChanged += (_, _) => Content = DataContext is ViewModels.AvaloniaShellVM shell
        ? new LogCatalogView(shell.Logs)
        : null;
}
