using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The C# compile and hex test document: the script editor, compile and test commands, the error
/// list and the test input and output. Bound to a data sender it also applies the script to that
/// sender. The view owns its workspace and disposes it with itself.
/// </summary>
public sealed class NativeScriptCompilationView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Used when the bound sender has no script name of its own.
    /// </summary>
    private const string DefaultScriptName = "SendSerialData.cs";
    private readonly LocalSenderScriptWorkspaceVM _workspace;
    private readonly CSharpScriptEditor _editor;
    private readonly ScriptErrorList _errors;
    private readonly Button _apply;
    private readonly TextBlock _senderStatus;
    private LocalDataSenderVM? _sender;
    /// <summary>
    /// Also serves as the disposed flag: it is non-null once DisposeAsync has been called, and the
    /// entry points check it.
    /// </summary>
    private Task? _disposeTask;

    /// <summary>Raised when the view asks its document to close.</summary>
    public event EventHandler? CloseRequested;

    public NativeScriptCompilationView(LocalSenderScriptWorkspaceVM workspace)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        // The plain bindings built below by Command and Text resolve against the workspace through
        // this data context.
        DataContext = workspace;
        _editor = new CSharpScriptEditor { Name = "ScriptEditor" };
        // Editor text and workspace Source follow each other, and editor errors are written to the
        // workspace Status.
        _editor.FollowSource(workspace, () => workspace.Source, text => workspace.Source = text, error => workspace.Status = error);

        var toolbar = new WrapPanel { Name = "ScriptToolbar", Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2) };
        toolbar.Children.Add(Command("ScriptBuild", Strings.Compile_Build, nameof(LocalSenderScriptWorkspaceVM.BuildCommand)));
        toolbar.Children.Add(Command("ScriptCancelBuild", Resource.Cancel, nameof(LocalSenderScriptWorkspaceVM.CancelBuildCommand)));
        toolbar.Children.Add(Command("ScriptTest", Strings.Compile_Test, nameof(LocalSenderScriptWorkspaceVM.RunPreviewCommand)));
        toolbar.Children.Add(Command("ScriptCancelTest", Resource.Cancel, nameof(LocalSenderScriptWorkspaceVM.CancelRunCommand)));
        // Hidden until ConfigureSender, since without a sender there is nothing to apply to.
        _apply = new Button { Name = "ScriptApplyToSender", Content = Strings.Compile_ApplyToSender, IsVisible = false, MinHeight = 26, Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 6, 0) };
        _apply.Click += ApplyClick;
        toolbar.Children.Add(_apply);
        var close = new Button { Name = "ScriptClose", Content = Resource.Close, MinHeight = 26, Padding = new Thickness(8, 2) };
        close.Classes.Add("secondary");
        // Close only raises the event; closing and disposing the view are left to the subscriber.
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        toolbar.Children.Add(close);
        var status = Text("ScriptStatus", nameof(LocalSenderScriptWorkspaceVM.Status));
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(8, 0);
        toolbar.Children.Add(status);
        _senderStatus = new TextBlock { Name = "ScriptSenderStatus", FontSize = 12, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        toolbar.Children.Add(_senderStatus);

        // Left of the bottom pane: the compiler's diagnostics and the live error list.
        _errors = new ScriptErrorList(_editor);
        var compileDiagnostics = Text("ScriptDiagnostics", nameof(LocalSenderScriptWorkspaceVM.Diagnostics), selectable: true);
        // Capping the diagnostics at 60 leaves the rest of the left column to the error list below
        // it.
        compileDiagnostics.MaxHeight = 60;
        var errors = new DockPanel();
        DockPanel.SetDock(compileDiagnostics, Dock.Top);
        errors.Children.Add(compileDiagnostics);
        errors.Children.Add(_errors);

        // Right of the bottom pane: the hex input and what the script made of it.
        var input = new TextBox { Name = "ScriptInputHex", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, FontFamily = _editor.FontFamily };
        input.Bind(TextBox.TextProperty, new Binding(nameof(LocalSenderScriptWorkspaceVM.InputHex)) { Mode = BindingMode.TwoWay });
        var test = new StackPanel { Name = "ScriptTestPanel", Spacing = 3, Margin = new Thickness(6, 0, 0, 0) };
        test.Children.Add(new TextBlock { Text = Strings.Compile_InputHex, FontWeight = FontWeight.SemiBold, FontSize = 12 });
        test.Children.Add(input);
        test.Children.Add(Text("ScriptRunStatus", nameof(LocalSenderScriptWorkspaceVM.RunStatus)));
        test.Children.Add(new TextBlock { Text = Strings.Compile_OutputHex, FontWeight = FontWeight.SemiBold, FontSize = 12 });
        test.Children.Add(Text("ScriptOutputHex", nameof(LocalSenderScriptWorkspaceVM.OutputHex), selectable: true));
        test.Children.Add(new TextBlock { Text = Strings.Compile_ConsoleOutput, FontWeight = FontWeight.SemiBold, FontSize = 12 });
        test.Children.Add(Text("ScriptConsoleOutput", nameof(LocalSenderScriptWorkspaceVM.ConsoleOutput), selectable: true));
        var consoleError = Text("ScriptConsoleError", nameof(LocalSenderScriptWorkspaceVM.ConsoleError), selectable: true);
        consoleError.Classes.Add("error");
        test.Children.Add(consoleError);
        var bottom = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,*"), Margin = new Thickness(4) };
        bottom.Children.Add(errors);
        var testScroller = new ScrollViewer { Content = test };
        Grid.SetColumn(testScroller, 1);
        bottom.Children.Add(testScroller);

        // Rows: toolbar, editor taking the spare height, splitter, and a bottom pane that starts
        // at 200 and that the splitter resizes.
        var root = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*,Auto,200") };
        root.Children.Add(toolbar);
        Grid.SetRow(_editor, 1);
        root.Children.Add(_editor);
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Rows, Height = 4 };
        Grid.SetRow(splitter, 2);
        root.Children.Add(splitter);
        Grid.SetRow(bottom, 3);
        root.Children.Add(bottom);
        Content = root;
    }

    /// <summary>
    /// Binds the editor to a sender before it is shown: the sender's script draft is loaded, and
    /// Apply compiles the editor text into that sender.
    /// </summary>
    public void ConfigureSender(LocalDataSenderVM sender)
    {
        ArgumentNullException.ThrowIfNull(sender);
        _sender = sender;
        // An empty sender draft leaves the workspace's current source in the editor.
        if (sender.ScriptSource.Length > 0)
            _workspace.Source = sender.ScriptSource;
        _apply.IsVisible = true;
        _senderStatus.IsVisible = true;
        // The binding names the sender as Source because the data context stays on the workspace.
        _senderStatus.Bind(TextBlock.TextProperty, new Binding(nameof(LocalDataSenderVM.ScriptStatus)) { Source = sender });
    }

    /// <summary>Nothing is loaded up front; the editor starts checking the code once shown.</summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposeTask is not null, this);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A click handler has to be async void; the catch below keeps exceptions from the await from
    /// escaping to the dispatcher.
    /// </summary>
    private async void ApplyClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Does nothing until a sender is configured, or once disposal has started.
        if (_sender is not { } owner || _disposeTask is not null) return;
        try
        {
            var name = owner.ScriptName.Length > 0 ? owner.ScriptName : DefaultScriptName;
            await owner.ApplyScriptAsync(name, _workspace.Source);
        }
        catch (Exception error)
        {
            // The sender reports compile failures in its status; only a refused call lands here.
            if (_disposeTask is null) owner.ScriptStatus = error.Message;
        }
    }

    /// <summary>Stops the editor's background requests, then the workspace and its worker.</summary>
    public ValueTask DisposeAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // The ??= makes every call share the first disposal task, so teardown runs only once.
        return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        CloseRequested = null;
        // Unhooked before any await, so a click during teardown cannot start an apply.
        _apply.Click -= ApplyClick;
        _errors.Dispose();
        // The editor is stopped before the workspace, and finally still disposes the workspace if
        // editor disposal throws.
        try { await _editor.DisposeAsync(); }
        finally { await _workspace.DisposeAsync(); }
    }

    private static Button Command(string name, string caption, string command)
    {
        var button = new Button { Name = name, Content = caption, MinHeight = 26, Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 6, 0) };
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    private static TextBlock Text(string name, string path, bool selectable = false)
    {
        // A SelectableTextBlock is still a TextBlock, so callers bind and style both kinds the
        // same way; it only adds text selection for copying.
        TextBlock text = selectable ? new SelectableTextBlock() : new TextBlock();
        text.Name = name;
        text.FontSize = 12;
        text.TextWrapping = TextWrapping.Wrap;
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
