using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The TCP test document: the connection and run settings, the client script editor with its error
/// list, the compile, run and stop commands and the run log. The view owns its workspace and
/// disposes it with itself.
/// </summary>
public sealed class NativeTcpTestView : UserControl, IAsyncDisposable
{
    private readonly LocalTcpTestWorkspaceVM _workspace;
    private readonly CSharpScriptEditor _editor;
    private readonly ScriptErrorList _errors;
    private readonly PelrelorTextEditor _log;
    private Task? _disposeTask;

    /// <summary>Raised when the view asks its document to close.</summary>
    public event EventHandler? CloseRequested;

    public NativeTcpTestView(LocalTcpTestWorkspaceVM workspace)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        DataContext = workspace;
        _editor = new CSharpScriptEditor { Name = "TcpTestScriptEditor" };
        _editor.FollowSource(workspace, () => workspace.Source, text => workspace.Source = text, error => workspace.ErrorText = error);

        var toolbar = new WrapPanel { Name = "TcpTestToolbar", Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2) };
        toolbar.Children.Add(Command("TcpTestBuild", Strings.Compile_Build, nameof(LocalTcpTestWorkspaceVM.BuildCommand)));
        toolbar.Children.Add(Command("TcpTestRun", Strings.Work_Run, nameof(LocalTcpTestWorkspaceVM.RunCommand)));
        toolbar.Children.Add(Command("TcpTestStop", Strings.TXT_Stop, nameof(LocalTcpTestWorkspaceVM.StopCommand)));
        var close = new Button { Name = "TcpTestClose", Content = Resource.Close, MinHeight = 26, Padding = new Thickness(8, 2) };
        close.Classes.Add("secondary");
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        toolbar.Children.Add(close);
        toolbar.Children.Add(Text("TcpTestStatus", nameof(LocalTcpTestWorkspaceVM.Status)));
        var error = Text("TcpTestError", nameof(LocalTcpTestWorkspaceVM.ErrorText));
        error.Classes.Add("error");
        error.Bind(IsVisibleProperty, new Binding(nameof(LocalTcpTestWorkspaceVM.ErrorText)) { Converter = StringConverters.IsNotNullOrEmpty });
        toolbar.Children.Add(error);

        _errors = new ScriptErrorList(_editor);
        var compileDiagnostics = Text("TcpTestDiagnostics", nameof(LocalTcpTestWorkspaceVM.Diagnostics));
        compileDiagnostics.MaxHeight = 60;
        var errors = new DockPanel();
        DockPanel.SetDock(compileDiagnostics, Dock.Top);
        errors.Children.Add(compileDiagnostics);
        errors.Children.Add(_errors);
        // The log follows new lines as the clients report them.
        _log = new PelrelorTextEditor { Name = "TcpTestLog", IsReadOnly = true, FollowOutput = true, FontFamily = _editor.FontFamily, FontSize = 12 };
        _log.BindBuffer(workspace.LogBuffer);
        var bottom = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,4,*"), Margin = new Thickness(4) };
        bottom.Children.Add(errors);
        var bottomSplitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(bottomSplitter, 1);
        bottom.Children.Add(bottomSplitter);
        Grid.SetColumn(_log, 2);
        bottom.Children.Add(_log);

        var script = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*,4,200") };
        script.Children.Add(toolbar);
        Grid.SetRow(_editor, 1);
        script.Children.Add(_editor);
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(splitter, 2);
        script.Children.Add(splitter);
        Grid.SetRow(bottom, 3);
        script.Children.Add(bottom);

        // Left: the settings panel, which binds to the same workspace.
        var settings = new ScrollViewer { Content = new NativeTcpTestConfigView(), HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var root = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("340,4,*") };
        root.Children.Add(settings);
        var rootSplitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(rootSplitter, 1);
        root.Children.Add(rootSplitter);
        Grid.SetColumn(script, 2);
        root.Children.Add(script);
        Content = root;
    }

    /// <summary>Prepares the saved-test folder and lists the saved tests.</summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposeTask is not null, this);
        return _workspace.InitializeAsync(cancellationToken);
    }

    /// <summary>Stops the editor's background requests, then the workspace and any running test.</summary>
    public ValueTask DisposeAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        CloseRequested = null;
        _errors.Dispose();
        _log.Dispose();
        try { await _editor.DisposeAsync(); }
        finally { await _workspace.DisposeAsync(); }
    }

    private static Button Command(string name, string caption, string command)
    {
        var button = new Button { Name = name, Content = caption, MinHeight = 26, Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 6, 0) };
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    private static TextBlock Text(string name, string path)
    {
        var text = new SelectableTextBlock { Name = name, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
