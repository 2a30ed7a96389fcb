using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.ViewModel.AI;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The Probe Copilot tool: model choice, new chat and logs above the web transcript, the sign-in
/// prompt while signed out, and the message box with send and stop, all bound to the
/// <see cref="AIAssistantVM"/>.
/// </summary>
public sealed class ProbeCopilotView : UserControl
{
    /// <summary>
    /// Raised for the sign-in button (plain <see cref="EventArgs"/>) and for a provider chosen on
    /// the chat page (<see cref="ProbeWebLoginRequestedEventArgs"/>).
    /// </summary>
    public event EventHandler? LoginRequested;

    /// <summary>Raised when the user asks to see the AI chat logs.</summary>
    public event EventHandler? LogsRequested;

    /// <summary>The chat transcript; the host disposes it and detaches it while docking moves.</summary>
    public ProbeWebTranscriptView Transcript { get; }

    public ProbeCopilotView(AIAssistantVM assistant, bool isPowerShellSupported, ProbeWebTranscriptView? transcript)
    {
        ArgumentNullException.ThrowIfNull(assistant);
        DataContext = assistant;
        Name = "ProbeCopilot";
        WorkspaceDesign.UseResource(this, ForegroundProperty, "PelrelorTextBrush");
        WorkspaceDesign.UseResource(this, FontFamilyProperty, "PelrelorUiFont");
        // Without a factory-made transcript the view makes the default one itself.
        Transcript = transcript ?? new ProbeWebTranscriptView(assistant, isPowerShellSupported);
        Transcript.LoginRequested += (_, args) => LoginRequested?.Invoke(this, args);

        var header = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto,Auto"), ColumnSpacing = 4 };
        var model = new ComboBox
        {
            Name = "ProbeModel",
            MinWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(AIAssistantVM.AvailableModels)),
            [!SelectingItemsControl.SelectedItemProperty] =
                new Binding(nameof(AIAssistantVM.SelectedModelItem)) { Mode = BindingMode.TwoWay },
            [!IsEnabledProperty] = new Binding(nameof(AIAssistantVM.CanChooseModel))
        };
        AutomationProperties.SetName(model, ProbeChatLocalization.ModelAccessibleName);
        header.Children.Add(model);
        var newChat = Action(ProbeChatLocalization.NewChat, "ProbeNewChat", 1);
        newChat.Bind(Button.CommandProperty, new Binding(nameof(AIAssistantVM.NewChatCommand)));
        header.Children.Add(newChat);
        var logs = Action(ProbeChatLocalization.OpenLogs, "ProbeOpenLogs", 2);
        logs.Click += (_, _) => LogsRequested?.Invoke(this, EventArgs.Empty);
        header.Children.Add(logs);
        var settings = Action("⋯", "ProbeSettings", 3);
        settings.Bind(Button.CommandProperty, new Binding(nameof(AIAssistantVM.OpenSettingsCommand)));
        ToolTip.SetTip(settings, ProbeChatLocalization.MoreSettingsInDevelopment);
        header.Children.Add(settings);

        var status = new StackPanel { Spacing = 2 };
        status.Children.Add(Line("ProbeStatus", nameof(AIAssistantVM.StatusText)));
        status.Children.Add(Line("ProbeUsage", nameof(AIAssistantVM.UsageText)));
        status.Children.Add(Line("ProbeToolActivity", nameof(AIAssistantVM.ToolActivity)));

        // Shown only while signed out; the host answers by revealing the account menu.
        var login = new StackPanel
        {
            Name = "ProbeLoginPrompt",
            Spacing = 6,
            [!IsVisibleProperty] = new Binding(nameof(AIAssistantVM.IsLogin)) { Converter = BoolConverters.Not }
        };
        login.Children.Add(new TextBlock { Text = ProbeChatLocalization.Current["LoginRequiredMessage"], TextWrapping = TextWrapping.Wrap });
        var signIn = new Button { Name = "ProbeSignIn", Content = ProbeChatLocalization.SignIn };
        signIn.Click += (_, _) => LoginRequested?.Invoke(this, EventArgs.Empty);
        login.Children.Add(signIn);

        var input = new TextBox
        {
            Name = "ProbeInput",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            MaxHeight = 160,
            PlaceholderText = ProbeChatLocalization.InputPlaceholder,
            [!TextBox.TextProperty] = new Binding(nameof(AIAssistantVM.InputText)) { Mode = BindingMode.TwoWay }
        };
        AutomationProperties.SetName(input, ProbeChatLocalization.InputAccessibleName);
        // Enter sends and Shift+Enter starts a new line, as the hint under the box says.
        input.AddHandler(KeyDownEvent, (_, args) =>
        {
            if (args.Key != Key.Enter || args.KeyModifiers != KeyModifiers.None) return;
            args.Handled = true;
            if (assistant.SendMessageCommand.CanExecute(null)) assistant.SendMessageCommand.Execute(null);
        }, RoutingStrategies.Tunnel);
        var send = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto"), ColumnSpacing = 4 };
        var hint = new TextBlock
        {
            Text = ProbeChatLocalization.EnterToSendHint,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        WorkspaceDesign.UseResource(hint, TextBlock.ForegroundProperty, "ProbeSubTextBrush");
        send.Children.Add(hint);
        var stop = Action(ProbeChatLocalization.StopResponse, "ProbeStop", 1);
        stop.Bind(Button.CommandProperty, new Binding(nameof(AIAssistantVM.StopStreamingCommand)));
        send.Children.Add(stop);
        var sendButton = Action(ProbeChatLocalization.SendMessage, "ProbeSend", 2);
        sendButton.Bind(Button.CommandProperty, new Binding(nameof(AIAssistantVM.SendMessageCommand)));
        send.Children.Add(sendButton);

        var root = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,Auto,*,Auto,Auto,Auto"), RowSpacing = 6, Margin = new Thickness(8) };
        root.Children.Add(header);
        Grid.SetRow(status, 1);
        root.Children.Add(status);
        Grid.SetRow(Transcript, 2);
        root.Children.Add(Transcript);
        Grid.SetRow(login, 3);
        root.Children.Add(login);
        Grid.SetRow(input, 4);
        root.Children.Add(input);
        Grid.SetRow(send, 5);
        root.Children.Add(send);
        Content = root;
    }

    private static Button Action(string caption, string name, int column)
    {
        var button = new Button { Name = name, Content = caption, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, caption);
        Grid.SetColumn(button, column);
        return button;
    }

    /// <summary>A one-line readout of the named text property, hidden while that text is empty.</summary>
    private static TextBlock Line(string name, string path)
    {
        var line = new TextBlock
        {
            Name = name,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding(path),
            [!IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty }
        };
        WorkspaceDesign.UseResource(line, TextBlock.ForegroundProperty, "ProbeSubTextBrush");
        return line;
    }
}
