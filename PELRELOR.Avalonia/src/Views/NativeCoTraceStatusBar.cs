/*
 * Shows a strip for the document's co-trace session: an icon, up to two lines of status text, and
 * Copy, Settings, Leave and dismiss buttons. While the strip is in the visual tree it listens to
 * the document's PropertyChanged and calls Refresh for any property whose name starts with
 * "CoTrace". Refresh sets visibility, background and button states, starts or stops a one-second
 * timer that rewrites the text, and queues any settlement notice as a dialog. A generation
 * counter, raised on each detach, lets awaited dialog, clipboard and leave work see that the strip
 * has since been detached. A busy flag blocks overlapping actions while leaving.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.Avalonia.Views;

internal sealed class NativeCoTraceStatusBar : Border
{
    private readonly WorkspaceDocumentVM _document;
    private readonly TextBlock _message;
    private readonly Button _copy;
    private readonly Button _settings;
    private readonly Button _leave;
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// True between attach and detach; posted and awaited work checks it before touching the
    /// document or showing UI.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Set only while LeaveAsync runs; it disables every action button and holds back settlement
    /// notices.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Keeps at most one settlement-notice post queued, so repeated refreshes do not stack dialogs.
    /// </summary>
    private bool _settlementPending;
    /// <summary>
    /// Incremented on each detach; async work captures it first and gives up if it no longer
    /// matches.
    /// </summary>
    private int _generation;

    public NativeCoTraceStatusBar(WorkspaceDocumentVM document)
    {
        _document = document;
        Name = "CoTraceStatusBar";
        MinHeight = 30;
        Padding = new Thickness(8, 4);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6
        };
        grid.Children.Add(new TextBlock { Text = "ⓘ", VerticalAlignment = VerticalAlignment.Center, FontSize = 14 });
        _message = new TextBlock
        {
            Name = "CoTraceStatusText",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(_message, 1);
        grid.Children.Add(_message);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _copy = Action(Resource.Copy, "CoTraceCopyUrl", 56);
        _settings = Action(Resource.Settings, "CoTraceSettings", 64);
        _leave = Action(Resource.CloseSession, "CoTraceLeave", 72);
        var dismiss = Action("×", "CoTraceDismissStatus", 22);
        ToolTip.SetTip(dismiss, Resource.Close);
        dismiss.Click += (_, _) => _document.CoTraceInfoVisible = false;
        _copy.Click += async (_, _) => await CopyAsync();
        _settings.Click += async (_, _) => await NativeCoTraceControls.ShowOptionsAsync(this, _document);
        _leave.Click += async (_, _) => await LeaveAsync();
        actions.Children.Add(_copy);
        actions.Children.Add(_settings);
        actions.Children.Add(_leave);
        actions.Children.Add(dismiss);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        Child = grid;
        // Ticks every second at background priority so the status text, which is built from the
        // current time, stays up to date.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => UpdateText());
        // Kept stopped until Refresh finds the strip attached and visible.
        _clock.Stop();
        // Sets the initial state before attachment; the clock stays stopped and no notice is
        // queued because _attached is still false.
        Refresh();
    }

    private static Button Action(string caption, string name, double minWidth) => new()
    {
        Content = caption,
        Name = name,
        FontSize = 11,
        MinWidth = minWidth,
        MinHeight = 22,
        Padding = new Thickness(8, 2),
        VerticalAlignment = VerticalAlignment.Center
    };

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // A second attach without a detach would subscribe Changed twice and refresh twice per
        // property change.
        if (_attached)
        {
            return;
        }

        _attached = true;
        _document.PropertyChanged += Changed;
        Refresh();
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _attached = false;
        // Makes every captured generation stale, so pending notice posts and unfinished copy or
        // leave work stop touching the document.
        _generation++;
        _document.PropertyChanged -= Changed;
        _clock.Stop();
        base.OnDetachedFromVisualTree(e);
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName?.StartsWith("CoTrace", StringComparison.Ordinal) == true)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        IsVisible = !_document.IsDisposed && _document.CoTraceInfoAvailable && _document.CoTraceInfoVisible;
        Background = new SolidColorBrush(_document.CoTraceInfoWarning ? Color.Parse("#634100") : Color.Parse("#164B35"));
        _message.Foreground = Brushes.White;
        // Copy and Settings appear only for the host; Leave stays visible and is governed by
        // CoTraceCanLeave.
        _copy.IsVisible = _settings.IsVisible = _document.CoTraceIsHost;
        // Copy needs an active share and a non-blank URL; every action is disabled while _busy is
        // set.
        _copy.IsEnabled = !_busy && _document.CoTraceSharing && !string.IsNullOrWhiteSpace(_document.CoTraceShareUrl);
        _settings.IsEnabled = !_busy && _document.CoTraceSharing;
        _leave.IsEnabled = !_busy && _document.CoTraceCanLeave;
        UpdateText();
        // For example, a dismissed or undetached-but-unavailable strip stops the clock, so hidden
        // text is not rebuilt every second.
        if (_attached && IsVisible)
        {
            _clock.Start();
        }
        else
        {
            _clock.Stop();
        }

        // Runs on every refresh, so a settlement message set through a CoTrace property change, or
        // held back while busy, is picked up.
        QueueSettlementNotice();
    }

    private void QueueSettlementNotice()
    {
        // A notice is shown only through a visible main window, and only when the document holds a
        // settlement message.
        if (!_attached || _busy || _settlementPending || _document.IsDisposed
            || string.IsNullOrEmpty(_document.CoTraceSettlementMessage)
            || NativeCoTraceControls.FindMainWindow(this) is not { } main || !main.IsVisible)
        {
            return;
        }

        var generation = _generation;
        _settlementPending = true;
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // The post runs later, so attachment, generation, busy state, disposal and window
                // visibility are checked again.
                if (!_attached || generation != _generation || _busy || _document.IsDisposed || !main.IsVisible)
                {
                    return;
                }
                // The notice is taken from the document only here; a null result means nothing is
                // shown.
                if (_document.TakeCoTraceSettlementNotice() is { } text)
                {
                    await main.DialogService.MessageAsync(Resource.SessionSettlementDialogTitle, text);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _settlementPending = false;
                // If a detach and re-attach happened before the post ran, the stale run returned
                // without taking the notice, so one is queued again for the current attachment.
                if (_attached && generation != _generation)
                {
                    QueueSettlementNotice();
                }
            }
        });
    }

    private void UpdateText()
    {
        // A disposed document hides the strip and stops the clock, even when this is reached from
        // a timer tick.
        if (_document.IsDisposed)
        {
            _clock.Stop();
            IsVisible = false;
            return;
        }
        _message.Text = _document.CoTraceStatusText(DateTimeOffset.Now);
        // The tooltip carries the full text because the block trims to two lines.
        ToolTip.SetTip(_message, _message.Text);
    }

    private async Task CopyAsync()
    {
        // Re-checks IsEnabled so the rules Refresh applied also hold if this is reached while the
        // button is disabled.
        if (!_attached || _busy || !_copy.IsEnabled)
        {
            return;
        }

        var generation = _generation;
        // The URL is read once before the await, so the copied value is the one that was enabled.
        var url = _document.CoTraceShareUrl;
        try
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(url);
            }
        }
        catch (Exception)
        {
            // The error is reported only if the strip is still on the same attachment and the
            // document is alive.
            if (_attached && generation == _generation && !_document.IsDisposed)
            {
                _document.ErrorMessage = Resource.CoTraceUnknownError;
            }
        }
    }

    private async Task LeaveAsync()
    {
        if (!_attached || _busy || !_document.CoTraceCanLeave
            || NativeCoTraceControls.FindMainWindow(this) is not { } main)
        {
            return;
        }

        var generation = _generation;
        // The session id is kept so a confirmation given for one session cannot end a different
        // one that started during the dialog.
        var sid = _document.CoTraceSessionId;
        _busy = true;
        // Refresh with _busy set disables all buttons before the confirmation dialog opens.
        Refresh();
        try
        {
            if (!await main.DialogService.ConfirmAsync(Resource.CloseSession, Resource.QuestionExitSharing))
            {
                return;
            }
            // The dialog may stay open a long time; detach, disposal or a session change while it
            // is open cancels the leave.
            if (!_attached || generation != _generation || _document.IsDisposed || _document.CoTraceSessionId != sid)
            {
                return;
            }
            var summary = await _document.EndCoTraceAsync();
            if (_attached && generation == _generation && !_document.IsDisposed && !string.IsNullOrEmpty(summary))
            {
                await main.DialogService.MessageAsync(Resource.ExitShareSummaryTitle, summary);
            }
        }
        catch (Exception)
        {
            // On failure the document's co-trace message is set instead, provided the document is
            // not disposed.
            if (!_document.IsDisposed)
            {
                _document.CoTraceMessage = Resource.CoTraceStopUnconfirmed;
            }
        }
        finally
        {
            // Runs on every exit, including a declined confirmation, so the buttons re-enable and
            // any notice held back while busy is queued.
            _busy = false;
            Refresh();
        }
    }
}
