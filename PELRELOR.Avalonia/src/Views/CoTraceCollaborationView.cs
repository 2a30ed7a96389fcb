using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Contracts.Services;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The CoTrace collaboration tool: the join box (share URL or id, bound to the shell's join
/// command) above the live chat of the shared sessions - session choice, participants, notices,
/// messages and the chat input - bound to the <see cref="LiveChatVM"/>.
/// </summary>
public sealed class CoTraceCollaborationView : UserControl, IDisposable
{
    /// <summary>
    /// The chat this view follows for its whole life. The shell is used only by the join box and is
    /// never kept in a field.
    /// </summary>
    private readonly LiveChatVM _chat;
    private readonly TextBox _joinUrl;
    private readonly ItemsControl _messages;
    /// <summary>
    /// The session whose Messages collection has MessagesChanged attached. At most one at a time,
    /// and null after Dispose.
    /// </summary>
    private ChatSession? _watched;
    private bool _disposed;

    public CoTraceCollaborationView(LiveChatVM liveChat, AvaloniaShellVM shell)
    {
        _chat = liveChat ?? throw new ArgumentNullException(nameof(liveChat));
        ArgumentNullException.ThrowIfNull(shell);
        // Everything below the join box binds against the chat; the join grid overrides this with
        // the shell.
        DataContext = liveChat;
        Name = "CoTraceCollaboration";
        WorkspaceDesign.UseResource(this, ForegroundProperty, "PelrelorTextBrush");
        WorkspaceDesign.UseResource(this, FontFamilyProperty, "PelrelorUiFont");

        // Join box: its own data context is the shell, which owns the join and its status.
        var join = new Grid
        {
            Name = "CoTraceJoinBox",
            DataContext = shell,
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto"),
            RowDefinitions = RowDefinitions.Parse("Auto,Auto"),
            ColumnSpacing = 4,
            RowSpacing = 2
        };
        _joinUrl = ViewFactory.Input(nameof(AvaloniaShellVM.JoinShareUrl), Resource.Conn_EnterShareUrl);
        _joinUrl.Name = "CoTraceJoinUrl";
        AutomationProperties.SetName(_joinUrl, Resource.ShareUrlTitle);
        // Enter runs the join only when the command allows it, so the keyboard cannot force a join
        // the button would refuse.
        OnEnter(_joinUrl, () =>
        {
            if (shell.JoinCoTraceCommand.CanExecute(null)) shell.JoinCoTraceCommand.Execute(null);
        });
        join.Children.Add(_joinUrl);
        join.Children.Add(Cell(ViewFactory.Button(Strings.Main_MenuJoinCoTraceUrl,
            nameof(AvaloniaShellVM.JoinCoTraceCommand), "secondary"), "CoTraceJoin", 1));
        var cancelJoin = Cell(ViewFactory.Button(Resource.Cancel,
            nameof(AvaloniaShellVM.JoinCoTraceCancelCommand), "secondary"), "CoTraceJoinCancel", 2);
        // Cancel is shown only while a join is in progress.
        cancelJoin.Bind(IsVisibleProperty, new Binding(nameof(AvaloniaShellVM.IsJoiningCoTrace)));
        join.Children.Add(cancelJoin);
        // Hidden while JoinStatus is null or empty, so an idle join box takes a single row.
        var joinStatus = Text(nameof(AvaloniaShellVM.JoinStatus), "CoTraceJoinStatus");
        Grid.SetRow(joinStatus, 1);
        Grid.SetColumnSpan(joinStatus, 3);
        join.Children.Add(joinStatus);

        // Session choice, connection state, and the participants and notices toggles.
        var bar = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto,Auto"), ColumnSpacing = 4 };
        var sessions = new ComboBox
        {
            Name = "CoTraceSessions",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<ChatSession>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(ChatSession.DisplayTitle))
            }),
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(LiveChatVM.Sessions)),
            [!SelectingItemsControl.SelectedItemProperty] =
                new Binding(nameof(LiveChatVM.SelectedSession)) { Mode = BindingMode.TwoWay }
        };
        bar.Children.Add(sessions);
        // Only an ended session can be removed; the command's CanExecute says which.
        var delete = Cell(ViewFactory.Button(Resource.Delete, nameof(LiveChatVM.DeleteSessionCommand), "secondary"),
            "CoTraceDeleteSession", 1);
        // The selected session is passed as the parameter, so CanExecute is evaluated for that
        // session.
        delete.Bind(Button.CommandParameterProperty, new Binding(nameof(LiveChatVM.SelectedSession)));
        bar.Children.Add(delete);
        var users = Cell(new ToggleButton
        {
            [!Button.CommandProperty] = new Binding(nameof(LiveChatVM.ToggleUserListCommand)),
            [!ToggleButton.IsCheckedProperty] = new Binding(nameof(LiveChatVM.ShowUserList)) { Mode = BindingMode.OneWay },
            [!ContentProperty] = new Binding($"{nameof(LiveChatVM.SelectedSession)}.{nameof(ChatSession.ParticipantCount)}")
            {
                Converter = new FuncValueConverter<int, string>(count =>
                    string.Format(CultureInfo.CurrentCulture, Resource.Vm_ChatParticipantCount, count)),
                FallbackValue = string.Format(CultureInfo.CurrentCulture, Resource.Vm_ChatParticipantCount, 0)
            }
        }, "CoTraceUsers", 2);
        bar.Children.Add(users);
        // A dot marks notices that arrived while notices were hidden.
        var notices = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        notices.Children.Add(new TextBlock
        {
            Text = "●",
            Foreground = Brushes.Orange,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding(nameof(LiveChatVM.HasPendingHiddenAlarms))
        });
        notices.Children.Add(new TextBlock { Text = Resource.Notification });
        bar.Children.Add(Cell(new ToggleButton
        {
            Content = notices,
            [!Button.CommandProperty] = new Binding(nameof(LiveChatVM.ToggleAlarmsCommand)),
            [!ToggleButton.IsCheckedProperty] = new Binding(nameof(LiveChatVM.ShowAlarms)) { Mode = BindingMode.OneWay }
        }, "CoTraceNotices", 3));

        // Each row is built once per message by MessageRow, so message fields are read when the
        // row is created; only alarm rows keep a binding.
        _messages = new ItemsControl
        {
            Name = "CoTraceMessages",
            ItemTemplate = new FuncDataTemplate<ChatMessage>((message, _) => MessageRow(message)),
            [!ItemsControl.ItemsSourceProperty] =
                new Binding($"{nameof(LiveChatVM.SelectedSession)}.{nameof(ChatSession.Messages)}")
        };

        var participants = ParticipantsPane();
        var body = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 6 };
        body.Children.Add(new ScrollViewer
        {
            Content = _messages,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Grid.SetColumn(participants, 1);
        body.Children.Add(participants);

        var input = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 4 };
        var text = ViewFactory.Input(nameof(LiveChatVM.InputText));
        text.Name = "CoTraceChatInput";
        // Typing is possible only while connected.
        text.Bind(IsEnabledProperty, new Binding(nameof(LiveChatVM.IsConnected)));
        OnEnter(text, () => liveChat.SendCommand.Execute(null));
        input.Children.Add(text);
        input.Children.Add(Cell(ViewFactory.Button(Strings.Work_Send, nameof(LiveChatVM.SendCommand), "secondary"),
            "CoTraceChatSend", 1));

        var root = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,Auto,Auto,*,Auto"), RowSpacing = 6, Margin = new Thickness(8) };
        root.Children.Add(join);
        Grid.SetRow(bar, 1);
        root.Children.Add(bar);
        var status = Text(nameof(LiveChatVM.ConnectionStatus), "CoTraceConnectionStatus");
        Grid.SetRow(status, 2);
        root.Children.Add(status);
        Grid.SetRow(body, 3);
        root.Children.Add(body);
        Grid.SetRow(input, 4);
        root.Children.Add(input);
        Content = root;

        // New messages of the shown session scroll into view.
        _chat.PropertyChanged += ChatChanged;
        // PropertyChanged reports only later selections, so the session selected at construction
        // is attached here.
        Watch(_chat.SelectedSession);
    }

    /// <summary>Brings the join box into view and puts the caret in its URL field.</summary>
    public void ShowJoin()
    {
        // After Dispose the call does nothing.
        if (_disposed) return;
        _joinUrl.BringIntoView();
        _joinUrl.Focus();
        _joinUrl.SelectAll();
    }

    /// <summary>The participants of the shown session and the box renaming oneself, shown on request.</summary>
    private Control ParticipantsPane()
    {
        var pane = new Grid
        {
            Name = "CoTraceParticipants",
            Width = 170,
            RowDefinitions = RowDefinitions.Parse("*,Auto"),
            RowSpacing = 4,
            [!IsVisibleProperty] = new Binding(nameof(LiveChatVM.ShowUserList))
        };
        pane.Children.Add(new ListBox
        {
            ItemTemplate = new FuncDataTemplate<ParticipantItem>((participant, _) => new TextBlock
            {
                Text = participant is null ? string.Empty : $"{participant.Name} · {LiveChatVM.RoleText(participant.Role)}",
                TextTrimming = TextTrimming.CharacterEllipsis
            }),
            [!ItemsControl.ItemsSourceProperty] =
                new Binding($"{nameof(LiveChatVM.SelectedSession)}.{nameof(ChatSession.ParticipantItems)}"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding(
                $"{nameof(LiveChatVM.SelectedSession)}.{nameof(ChatSession.SelectedParticipant)}") { Mode = BindingMode.TwoWay }
        });
        // Enter renames oneself in the shown session; the server's rename event updates the list.
        var rename = new TextBox { Name = "CoTraceRenameSelf", PlaceholderText = Resource.UserName };
        AutomationProperties.SetName(rename, Resource.UserName);
        OnEnter(rename, () =>
        {
            // Blank names are ignored and the text stays in the box.
            if (string.IsNullOrWhiteSpace(rename.Text)) return;
            _chat.RenameSelfCommand.Execute(rename.Text);
            // Cleared only after the command has been handed the name.
            rename.Text = string.Empty;
        });
        Grid.SetRow(rename, 1);
        pane.Children.Add(rename);
        return pane;
    }

    /// <summary>One chat line: the sender's avatar, the text and the time; notices follow the notices toggle.</summary>
    private Control MessageRow(ChatMessage? message)
    {
        // A null item gets an empty text block so the template always returns a control.
        if (message is null) return new TextBlock();
        var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"), ColumnSpacing = 6, Margin = new Thickness(0, 2) };
        // System lines and one's own lines get no avatar; the Auto column then has zero width.
        if (!message.IsSystem && !message.IsMine)
            row.Children.Add(new CoTraceAvatar { IconUrl = message.IconUrl, AccentColor = message.AccentColor, VerticalAlignment = VerticalAlignment.Top });
        var text = new SelectableTextBlock
        {
            Text = message.ToString(),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = message.IsMine ? TextAlignment.Right : TextAlignment.Left,
            FontStyle = message.IsSystem || message.IsAlarm ? FontStyle.Italic : FontStyle.Normal,
            FontWeight = message.IsFromSelectedParticipant ? FontWeight.SemiBold : FontWeight.Normal
        };
        // Only a colour that parses is used, and never for one's own lines, which keep the
        // inherited foreground.
        if (Color.TryParse(message.AccentColor, out var accent) && !message.IsMine)
            text.Foreground = new SolidColorBrush(accent);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        var time = new TextBlock
        {
            Text = message.Timestamp.ToString("t", CultureInfo.CurrentCulture),
            FontSize = 10,
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(time, 2);
        row.Children.Add(time);
        if (message.IsAlarm)
            row.Bind(IsVisibleProperty, new Binding(nameof(LiveChatVM.ShowAlarms)) { Source = _chat });
        return row;
    }

    private void ChatChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Other property changes are ignored; only a new selection moves the collection handler.
        if (args.PropertyName == nameof(LiveChatVM.SelectedSession)) Watch(_chat.SelectedSession);
    }

    private void Watch(ChatSession? session)
    {
        // The old handler is detached before a new one is attached, so a session never holds two
        // handlers from this view.
        if (_watched is not null) _watched.Messages.CollectionChanged -= MessagesChanged;
        // Once disposed, nothing is attached again, even if a selection change arrives late.
        _watched = _disposed ? null : session;
        if (_watched is not null) _watched.Messages.CollectionChanged += MessagesChanged;
    }

    private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Only additions with at least one new item scroll; resets, removals, moves and
        // replacements do not.
        if (args.Action != NotifyCollectionChangedAction.Add || args.NewItems is not [var last, ..]) return;
        // Posted so the new row exists before it is scrolled to.
        Dispatcher.UIThread.Post(() => { if (!_disposed) _messages.ScrollIntoView(last); }, DispatcherPriority.Background);
    }

    /// <summary>Runs the action for Enter in the box (tunnelled, so the box cannot swallow it).</summary>
    private static void OnEnter(TextBox box, Action action) =>
        box.AddHandler(KeyDownEvent, (_, args) =>
        {
            // Enter with any modifier, such as Shift+Enter, passes through to the box untouched.
            if (args.Key != Key.Enter || args.KeyModifiers != KeyModifiers.None) return;
            // Marked handled before the action runs, so plain Enter never reaches the box, even
            // when the action does nothing.
            args.Handled = true;
            action();
        }, RoutingStrategies.Tunnel);

    private static T Cell<T>(T control, string name, int column) where T : Control
    {
        control.Name = name;
        Grid.SetColumn(control, column);
        return control;
    }

    private static TextBlock Text(string path, string name) => new()
    {
        Name = name,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        [!TextBlock.TextProperty] = new Binding(path),
        [!IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty }
    };

    /// <summary>Stops following the chat; the chat and the shell keep their own state.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        _chat.PropertyChanged -= ChatChanged;
        // Watch(null) detaches the collection handler, and the flag set above keeps it detached.
        Watch(null);
    }
}
