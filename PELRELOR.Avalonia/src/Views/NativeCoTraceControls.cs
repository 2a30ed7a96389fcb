/*
 * Builds a co-trace toolbar button and the share-options dialog it opens. A click either toggles
 * co-trace info, when the document reports it available, or runs ShowOptionsAsync. That method
 * allows one flow per document at a time, finds the MainWindow, asks the document for a
 * ShareOptionsDlgVM draft and shows it in a NativeCoTraceOptionsView. It applies the draft only
 * when confirmed and reports any CoTraceMessage through ShowErrorAsync. The view binds its
 * controls two-way to the draft and keeps the participant-count box in step with MaxParticipants,
 * using a flag so the two never update each other in a loop.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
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

namespace PELRELOR.Avalonia.Views;

internal static class NativeCoTraceControls
{
    /// <summary>
    /// The overflow flag only picks the toolbar styling. The click behaviour is the same either
    /// way.
    /// </summary>
    public static Button Create(WorkspaceDocumentVM document, bool overflow = true)
    {
        var button = ViewFactory.ToolbarButton(
            Resource.LiveShare, "Network", null);
        button.Name = "CoTraceMenu";
        if (overflow)
            WpfTranscriptToolbar.OverflowAction(button, "Network");
        else
            WpfTranscriptToolbar.IconButton(button);
        // The handler re-reads CoTraceInfoAvailable on every click, so one button switches between
        // toggling and configuring as the document's state changes.
        button.Click += async (_, _) =>
        {
            if (document.CoTraceInfoAvailable)
                document.ToggleCoTraceInfoCommand.Execute(null);
            else
                await ShowOptionsAsync(button, document);
        };
        return button;
    }

    /// <summary>
    /// Documents whose options flow is running. It is static, so every button created here shares
    /// it.
    /// </summary>
    private static readonly HashSet<WorkspaceDocumentVM> OpenOptions = [];

    internal static async Task ShowOptionsAsync(Control target, WorkspaceDocumentVM document)
    {
        // This check sits outside the try, so a refused duplicate never reaches the finally and
        // cannot remove the entry owned by the flow already running. A disposed document
        // short-circuits before Add, so nothing is recorded.
        if (document.IsDisposed || !OpenOptions.Add(document))
            return;
        MainWindow? main = null;
        try
        {
            // If no visible main window is found, the early return still passes through the
            // finally and releases the document.
            main = FindMainWindow(target);
            if (main is not { IsVisible: true }) return;
            // Clearing first keeps a stale message from an earlier run from being shown by the
            // ShowErrorAsync calls below.
            document.CoTraceMessage = string.Empty;
            var draft = await document.PrepareCoTraceOptionsAsync();
            // A null draft means preparation failed. Whatever message the document set is shown,
            // and nothing is shown if it left the message blank.
            if (draft is null)
            {
                await ShowErrorAsync(main, document);
                return;
            }
            // These are checked again because the document or window may have changed state while
            // preparation was awaited.
            if (document.IsDisposed || !main.IsVisible) return;
            var view = new NativeCoTraceOptionsView(draft);
            await main.DialogService.ShowWorkspaceDialogAsync(view,
                Resource.ShareOptionsTitle, 500, 640, true);
            // IsConfirmed is compared with true, so both false and null skip applying.
            if (draft.IsConfirmed == true && !document.IsDisposed)
            {
                await document.ApplyCoTraceOptionsAsync(draft);
                // Shows any message the document recorded while applying the options.
                await ShowErrorAsync(main, document);
            }
        }
        catch (Exception)
        {
            // Do not expose stack traces in a user-facing error notification.
            if (!document.IsDisposed)
                document.CoTraceMessage = Resource.CoTraceUnknownError;
            // main is still null if FindMainWindow threw. ShowErrorAsync returns quietly in that
            // case.
            await ShowErrorAsync(main, document);
        }
        finally
        {
            // Releasing the document here lets a later click open the options again, whether the
            // flow finished, returned early or failed.
            OpenOptions.Remove(document);
        }
    }

    private static async Task ShowErrorAsync(
        MainWindow? main, WorkspaceDocumentVM document)
    {
        // Nothing is shown for a disposed document, a missing or hidden window, or a blank, empty
        // or null message.
        if (document.IsDisposed || main is not { IsVisible: true } ||
            string.IsNullOrWhiteSpace(document.CoTraceMessage))
        {
            return;
        }
        try
        {
            await main.DialogService.MessageAsync(
                Resource.ShareOptionsTitle, document.CoTraceMessage);
        }
        catch (Exception)
        {
            // Feature failures must remain non-fatal even if the desktop
            // message service is unexpectedly unavailable.
        }
    }

    internal static MainWindow? FindMainWindow(Control target)
    {
        // Walks from the target's top level up through window owners and returns the first
        // MainWindow it meets. If the top level is not a WindowBase, or the chain ends without
        // one, it falls back to the desktop lifetime's main window. It yields null when the app
        // has no classic desktop lifetime or that window is not a MainWindow.
        var window = TopLevel.GetTopLevel(target) as WindowBase;
        while (window is not null)
        {
            if (window is MainWindow main)
                return main;
            // Only a Window has an Owner. Any other WindowBase gives null here and ends the loop.
            window = (window as Window)?.Owner;
        }
        return (Application.Current?.ApplicationLifetime as
            global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow as MainWindow;
    }
}

/// <summary>
/// Dialog content whose DataContext is the draft it edits. OK and Cancel run the draft's own
/// commands and then raise CloseRequested for the host.
/// </summary>
internal sealed class NativeCoTraceOptionsView : UserControl, IWorkspaceDialog, IAsyncDisposable
{
    private bool _disposed;
    /// <summary>
    /// Set by the first Close call, so a later OK or Cancel press is ignored.
    /// </summary>
    private bool _requestedClose;
    /// <summary>
    /// Set while SynchronizeParticipantCount writes the box, so the resulting ValueChanged does not
    /// write back into the draft.
    /// </summary>
    private bool _synchronizingParticipantCount;
    private readonly NumericUpDown _participantCount;

    public ShareOptionsDlgVM Draft { get; }
    public event EventHandler? CloseRequested;

    public NativeCoTraceOptionsView(ShareOptionsDlgVM draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        Draft = draft;
        DataContext = draft;
        Name = "CoTraceShareOptions";
        MinWidth = 360;
        MinHeight = 260;
        FontSize = 12;
        WorkspaceDesign.UseResource(this, FontFamilyProperty, "PelrelorUiFont");
        WorkspaceDesign.UseResource(this, ForegroundProperty, "PelrelorTextBrush");

        var root = new Grid { Name = "CoTraceShareOptionsLayout",
            Margin = new Thickness(20), RowDefinitions = RowDefinitions.Parse("*,Auto") };
        var content = new StackPanel { Name = "CoTraceShareOptionsFields" };
        content.Children.Add(new TextBlock
        {
            Text = Resource.ShareOptions_SelectOptionsBeforeStart,
            FontSize = 16, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        var guestAllow = Check(Resource.ShareOptions_AllowGuestAccess,
            nameof(ShareOptionsDlgVM.AllowGuest), "CoTraceAllowGuest");
        guestAllow.Margin = new Thickness(0, 16, 0, 0);
        content.Children.Add(guestAllow);
        var member = PermissionPanel(
            Resource.ShareOptions_SendCommands, nameof(ShareOptionsDlgVM.AllowAuthSendCommands), "CoTraceMemberCommand",
            Resource.ShareOptions_Chat, nameof(ShareOptionsDlgVM.AllowAuthChat), "CoTraceMemberChat");
        content.Children.Add(Group("CoTraceMemberPermissions",
            Resource.ShareOptions_AuthUserPermissions, member));
        var guest = PermissionPanel(
            Resource.ShareOptions_SendCommands, nameof(ShareOptionsDlgVM.AllowGuestSendCommands), "CoTraceGuestCommand",
            Resource.ShareOptions_Chat, nameof(ShareOptionsDlgVM.AllowGuestChat), "CoTraceGuestChat");
        guest.Name = "CoTraceGuestPermissionFields";
        // Guest permission boxes are enabled only while AllowGuest is true.
        guest.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ShareOptionsDlgVM.AllowGuest)));
        content.Children.Add(Group("CoTraceGuestPermissions",
            Resource.ShareOptions_GuestUserPermissions, guest));

        var settlement = new StackPanel { Name = "CoTraceSettlementFields",
            Margin = new Thickness(12, 8) };
        // Both settlement radio buttons and their descriptions are disabled together when
        // CanEditSettlementMode is false.
        settlement.Bind(InputElement.IsEnabledProperty, new Binding(
            nameof(ShareOptionsDlgVM.CanEditSettlementMode)));
        var settlementDescription = Detail(
            Resource.ShareOptions_Settlement_Description);
        settlementDescription.Margin = new Thickness(0, 0, 0, 8);
        settlement.Children.Add(settlementDescription);
        settlement.Children.Add(Payment("CoTraceHostPay",
            Resource.ShareOptions_Settlement_HostPay_Label,
            nameof(ShareOptionsDlgVM.IsHostPay),
            Resource.ShareOptions_Settlement_HostPay_Description));
        var dutch = Payment("CoTraceDutchPay",
            Resource.ShareOptions_Settlement_DutchPay_Label,
            nameof(ShareOptionsDlgVM.IsDutchPay),
            Resource.ShareOptions_Settlement_DutchPay_Description);
        dutch.Margin = new Thickness(0, 6, 0, 0);
        settlement.Children.Add(dutch);
        content.Children.Add(Group("CoTraceSettlement",
            Resource.ShareOptions_Settlement_Header, settlement));

        var limit = new StackPanel { Margin = new Thickness(12, 8) };
        var limitDescription = Detail(
            Resource.ShareOptions_MaxParticipants_Description);
        limitDescription.Margin = new Thickness(0, 0, 0, 8);
        limit.Children.Add(limitDescription);
        var limitRow = new StackPanel { Orientation = Orientation.Horizontal,
            Spacing = 8 };
        // Minimum and Maximum match the range a byte holds once 0 is excluded. The handler below
        // also clamps, because the value is still cast to byte.
        var count = new NumericUpDown
        {
            Name = "CoTraceMaxParticipants", Width = 80, MinHeight = 26,
            Minimum = 1, Maximum = 255, Increment = 1, FormatString = "0",
            FontSize = 12
        };
        _participantCount = count;
        AutomationProperties.SetName(count,
            Resource.ShareOptions_MaxParticipants_Label);
        count.ValueChanged += (_, _) =>
        {
            // Ignores changes made by SynchronizeParticipantCount and any made after disposal.
            if (_disposed || _synchronizingParticipantCount) return;
            // Writes only while a limit is in force and the box holds a value. For example, 3.7
            // clamps to 3.7 and the byte cast truncates it to 3, and a value of 300 clamps to 255.
            if (!Draft.IsMaxParticipantsUnlimited &&
                count.Value is { } value)
            {
                Draft.MaxParticipants = (byte)Math.Clamp(value, 1, 255);
            }
            // Resyncing afterwards snaps the box back to the draft. A cleared box, a change made
            // while unlimited, or 3.7 all end up showing the stored value.
            SynchronizeParticipantCount();
        };
        // BoolConverters.Not disables the box while the unlimited option is checked.
        count.Bind(InputElement.IsEnabledProperty,
            new Binding(nameof(ShareOptionsDlgVM.IsMaxParticipantsUnlimited))
            { Converter = BoolConverters.Not });
        limitRow.Children.Add(count);
        var unlimited = Check(Resource.ShareOptions_MaxParticipants_Unlimited,
            nameof(ShareOptionsDlgVM.IsMaxParticipantsUnlimited),
            "CoTraceUnlimitedParticipants");
        unlimited.VerticalAlignment = VerticalAlignment.Center;
        limitRow.Children.Add(unlimited);
        limit.Children.Add(limitRow);
        content.Children.Add(Group("CoTraceParticipantLimit",
            Resource.ShareOptions_MaxParticipants_Label, limit));

        var scroll = new ScrollViewer { Name = "CoTraceShareOptionsScroll",
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        var actions = new StackPanel { Name = "CoTraceShareOptionsActions",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0), Spacing = 8 };
        var ok = Action("CoTraceOptionsOk", Resource.OK, true);
        var cancel = Action("CoTraceOptionsCancel", Resource.Cancel, false);
        actions.Children.AddRange(AvaloniaDialogService.DialogButtons(ok, cancel, ok, cancel));
        Grid.SetRow(actions, 1);
        root.Children.Add(actions);
        Content = root;
        // Listening to the draft makes changes from elsewhere, such as toggling unlimited, update
        // the box. DisposeAsync removes this handler.
        Draft.PropertyChanged += DraftChanged;
        // Fills the box from the draft's starting value, since ValueChanged has not fired yet.
        SynchronizeParticipantCount();
    }

    /// <summary>
    /// There is nothing to load. It only rejects a cancelled token or a disposed view.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Setting the flag stops ValueChanged, SynchronizeParticipantCount, Close and the buttons'
        // can-execute checks from acting afterwards.
        _disposed = true;
        Draft.PropertyChanged -= DraftChanged;
        return ValueTask.CompletedTask;
    }

    private Button Action(string name, string caption, bool accept)
    {
        // The can-execute predicate reports false once the view is disposed or a close has been
        // requested.
        var button = new Button { Name = name, Content = caption,
            Width = 90, Height = 30, MinHeight = 30,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Command = new RelayCommand(() => Close(accept),
                () => !_disposed && !_requestedClose) };
        AutomationProperties.SetName(button, caption);
        return button;
    }

    private void Close(bool accept)
    {
        if (_disposed || _requestedClose) return;
        _requestedClose = true;
        // The draft command runs before CloseRequested, so whatever it records is already in place
        // when listeners of that event react.
        if (accept) Draft.OkCommand.Execute(null);
        else Draft.CancelCommand.Execute(null);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static CheckBox Check(string caption, string path, string name)
    {
        var check = new CheckBox { Name = name, Content = caption, FontSize = 12, MinHeight = 22 };
        check.Bind(ToggleButton.IsCheckedProperty, Edit(path));
        AutomationProperties.SetName(check, caption);
        return check;
    }

    private static StackPanel PermissionPanel(string commandCaption, string commandPath, string commandName,
        string chatCaption, string chatPath, string chatName)
    {
        var panel = new StackPanel { Margin = new Thickness(12, 8), Spacing = 6 };
        panel.Children.Add(Check(commandCaption, commandPath, commandName));
        panel.Children.Add(Check(chatCaption, chatPath, chatName));
        return panel;
    }

    private static StackPanel Payment(string name, string caption,
        string path, string explanation)
    {
        // The shared GroupName makes host-pay and dutch-pay exclusive. Each radio button still
        // binds two-way to its own boolean on the draft.
        var radio = new RadioButton
        {
            Name = name,
            Content = caption,
            GroupName = "CoTraceSettlementMode",
            MinHeight = 22
        };
        radio.Bind(ToggleButton.IsCheckedProperty, Edit(path));
        AutomationProperties.SetName(radio, caption);
        var panel = new StackPanel();
        panel.Children.Add(radio);
        var description = Detail(explanation);
        description.Margin = new Thickness(24, 2, 0, 0);
        panel.Children.Add(description);
        return panel;
    }

    private static GroupBox Group(string name, string header, Control content) =>
        new() { Name = name, Header = header, Content = content,
            Margin = new Thickness(0, 12, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch };

    private static TextBlock Detail(string text)
    {
        var detail = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("muted");
        return detail;
    }

    /// <summary>
    /// Two-way with a PropertyChanged trigger, so each click reaches the draft at once rather than
    /// when focus moves.
    /// </summary>
    private static Binding Edit(string path) =>
        new(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };

    private void DraftChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Other draft properties reach their controls through bindings, so only these two need the
        // manual resync.
        if (args.PropertyName is nameof(ShareOptionsDlgVM.MaxParticipants) or
            nameof(ShareOptionsDlgVM.IsMaxParticipantsUnlimited))
        {
            SynchronizeParticipantCount();
        }
    }

    private void SynchronizeParticipantCount()
    {
        if (_disposed || _synchronizingParticipantCount) return;
        _synchronizingParticipantCount = true;
        try
        {
            // A draft value of 0 is shown as 10 and any other value as itself. Setting Value here
            // raises ValueChanged, but the flag makes that handler return, so the 10 is never
            // written back to the draft.
            _participantCount.Value = Draft.MaxParticipants == 0
                ? 10
                : Draft.MaxParticipants;
        }
        finally
        {
            _synchronizingParticipantCount = false;
        }
    }
}
