/*
 * Opens view-model dialogs, message, question and input prompts, and workspace dialogs, always
 * building and showing windows on the Avalonia UI dispatcher. Fire-and-forget calls go through
 * PostOwned and ObservePostedTaskAsync, so their failures end up in PostedErrors and ErrorOccurred
 * rather than reaching the caller. Blocking question methods use WaitForDialog, which keeps the
 * dispatcher pumping until the prompt task ends. Prompts are OwnedPromptWindow instances shown by
 * ShowOwnedPromptAsync, where OwnedPromptState holds back a modal result until any close in
 * progress has finished. Each shown window is tracked and untracked on Closed, so
 * ClosePromptsAsync, Dispose and DisposeAsync can close whatever is still open.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Globalization;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Primitives;
using ActiproSoftware.UI.Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Views;
using PELRELOR.Shared.Messages;
using PELRELOR.Shared.Services;
using Avalonia.Input;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Avalonia-native dialogs use explicit dialog buttons so focus, dispatcher
/// wiring, and focused-document theme state use Avalonia's native dialog model.
/// </summary>
public sealed class AvaloniaDialogService : IDialogService, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Style class that MarkDefaultButton adds to the emphasized button after removing "primary"
    /// and "secondary"; it is internal so other dialog builders in the assembly can refer to the
    /// same class name.
    /// </summary>
    internal const string DefaultButtonClass = "dialog-default";

    /// <summary>
    /// Maps each view model to the window ShowDialog opened for it, compared by reference, so a
    /// repeat ShowDialog for the same instance activates that window and CloseViewMessage can find
    /// it to close.
    /// </summary>
    private readonly Dictionary<object, Window> _dialogs = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Every window opened here that has not yet been untracked; CloseAll iterates a copy of it,
    /// and HasOwnedWindows reports whether it is empty.
    /// </summary>
    private readonly HashSet<Window> _ownedWindows = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Lifetime objects of workspace dialogs keyed by window; an entry is removed only once its
    /// lifetime reports cleanup completed, so a dialog whose cleanup failed stays reachable for a
    /// later CloseAllAsync.
    /// </summary>
    private readonly Dictionary<Window, WorkspaceDialogLifetime> _workspaceDialogs =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Close and result coordination for each window shown through ShowOwnedPromptAsync; having an
    /// entry here is also how CloseAll recognises a prompt when it skips workspace dialogs.
    /// </summary>
    private readonly Dictionary<Window, OwnedPromptState> _ownedPromptLifetimes =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Concurrent queue because ReportPostedError can run from the thread-pool continuation in
    /// WaitForDialog as well as from dispatcher callbacks.
    /// </summary>
    private readonly ConcurrentQueue<Exception> _postedErrors = new();
    /// <summary>
    /// Default parent for dialogs and prompts when no explicit owner is passed; accessed with
    /// Volatile so a thread other than the UI thread sees the latest assignment.
    /// </summary>
    private Window? _owner;
    /// <summary>
    /// 0 while live and 1 after Dispose or DisposeAsync; Interlocked.Exchange sets it, so messenger
    /// unregistration runs on the first disposal call only.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Subscribes through weak references to two messages: CloseViewMessage closes the window
    /// tracked for its view model, and ShowDialogMessage posts an information prompt whose task is
    /// observed. Both pass ignoreDisposed, so a message arriving after disposal is dropped instead
    /// of throwing on the sender's thread.
    /// </summary>
    public AvaloniaDialogService()
    {
        WeakReferenceMessenger.Default.Register<CloseViewMessage>(this, (_, message) =>
            PostOwned(() => CloseFor(message.ViewModel), ignoreDisposed: true));
        WeakReferenceMessenger.Default.Register<PELRELOR.ViewModel.Message.ShowDialogMessage>(this, (_, message) =>
            PostOwned(() => _ = ObservePostedTaskAsync(MessageAsync(message.Caption, message.Message)), ignoreDisposed: true));
    }

    /// <summary>
    /// Snapshot 읽기를 허용하는 volatile 참조.
    /// </summary>
    public Window? Owner
    {
        get => Volatile.Read(ref _owner);
        set
        {
            // Only assignment checks disposal; reads keep working after disposal and return the
            // last owner, or null once CloseAll has cleared it.
            ThrowIfDisposed();
            Volatile.Write(ref _owner, value);
        }
    }

    /// <summary>
    /// Returns a copied array, so errors reported later do not appear in an array already handed
    /// out.
    /// </summary>
    public IReadOnlyList<Exception> PostedErrors => _postedErrors.ToArray();

    public event EventHandler<Exception>? ErrorOccurred;
    /// <summary>
    /// Reads the live set count without copying, reflecting whatever is tracked at the moment of
    /// the call.
    /// </summary>
    public bool HasOwnedWindows => _ownedWindows.Count != 0;

    /// <summary>
    /// Returns before the window exists: the work is posted to the dispatcher, and errors inside it
    /// are reported through ErrorOccurred rather than thrown here. Only ConfigureComportVM gets a
    /// real view; any other view model gets placeholder text. Passing the same view-model instance
    /// again activates the window already open instead of creating a second one.
    /// </summary>
    public void ShowDialog<TViewModel>(TViewModel viewModel, int width, int height, string title = "")
    {
        // Null is rejected on the calling thread before posting, so the caller gets this exception
        // directly.
        ArgumentNullException.ThrowIfNull(viewModel);
        PostOwned(() =>
        {
            if (_dialogs.TryGetValue(viewModel, out var existing))
            {
                existing.Activate();
                return;
            }

            var window = CreateWindow(title, width, height);
            window.DataContext = viewModel;
            Control content = viewModel is PELRELOR.ViewModel.DialogViewModel.ConfigureComportVM comport
                ? ViewFactory.CreatePortConfiguration(comport)
                : new TextBlock
                {
                    Text = Strings.Main_DialogNotYetAvailable,
                    Margin = new Thickness(24),
                    TextWrapping = TextWrapping.Wrap
                };
            // A non-positive width or height sizes both axes to content; for example (0, 400)
            // gives WidthAndHeight, while (600, 400) keeps a manual 600 by 400 request.
            var sizeToContent = width <= 0 || height <= 0
                ? SizeToContent.WidthAndHeight
                : SizeToContent.Manual;
            window.SizeToContent = sizeToContent;
            // CreateWindow has already set Width and Height to the passed numbers; NaN clears them
            // so SizeToContent can measure instead of being pinned to zero.
            if (sizeToContent == SizeToContent.WidthAndHeight)
                window.Width = window.Height = double.NaN;
            SetWorkspacePresentation(window, content, width, height, sizeToContent);
            // Tracking happens before showing so the Closed handler added by TrackWindow is in
            // place even if the window closes straight away.
            TrackWindow(window, viewModel);
            try
            {
                // With a visible owner the window is modal and its task is observed for errors;
                // otherwise it opens modeless. The modal task is not awaited, so this posted
                // action returns once the window is shown.
                if (Owner is { IsVisible: true } owner)
                    ObservePostedTaskAsync(window.ShowDialog(owner));
                else
                    window.Show();
            }
            catch (Exception error)
            {
                // On a show failure the window is closed, untracked, and the original exception
                // rethrown; if closing also fails, both are thrown together and the tracking
                // entries are left in place.
                try
                {
                    window.Close();
                }
                catch (Exception cleanupError)
                {
                    throw new AggregateException(error, cleanupError);
                }

                // Explicit untracking covers a window whose Closed event did not run; repeating it
                // after Closed changes nothing, since each removal tolerates a missing key.
                UntrackWindow(window, viewModel);
                throw;
            }
        });
    }

    /// <summary>
    /// Pseudo-modal requests take exactly the same path as ShowDialog.
    /// </summary>
    public void ShowPseudoModalDialog<TViewModel>(TViewModel viewModel, int width, int height, string title = "") =>
        ShowDialog(viewModel, width, height, title);
    /// <summary>
    /// The blocking questions return true only for the accepting button, because ShowQuestionAsync
    /// compares the prompt result with "ok". The default button differs: Warning defaults to No,
    /// while Information and Question default to Yes.
    /// </summary>
    public bool ShowWarningQuestion(string message) =>
        WaitForDialog(() => ShowQuestionAsync(AppText("Warning"), message, MessageBoxImage.Warning, MessageBoxResult.No));

    public bool ShowInfoQuestion(string message) =>
        WaitForDialog(() => ShowQuestionAsync(
            AppText("Information"),
            message,
            MessageBoxImage.Information,
            MessageBoxResult.Yes));

    public bool ShowQuesion(string message) =>
        WaitForDialog(() => ShowQuestionAsync(AppText("Question"), message, MessageBoxImage.Question, MessageBoxResult.Yes));

    /// <summary>
    /// Blocks until the prompt closes; returns the text box contents on OK and null on Cancel or
    /// when the window is closed without a result.
    /// </summary>
    public string? ShowInput(string title, string message, string defaultValue = "") =>
        WaitForDialog(() => ShowPromptAsync(title, message, MessageBoxButtons.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK, defaultValue));

    /// <summary>
    /// The Post* prompts are fire-and-forget and discard which button was pressed; a Cancel default
    /// makes the Cancel button answer both Enter and Escape.
    /// </summary>
    public void ShowWarningPrompt(string title, string message) =>
        PostPrompt(title, message, MessageBoxButtons.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);

    public void ShowPrompt(string title, string message) =>
        PostPrompt(title, message, MessageBoxButtons.OKCancel, MessageBoxImage.None, MessageBoxResult.Cancel);

    public void ShowError(string message) =>
        PostPrompt(AppText("Error"), message, MessageBoxButtons.OK, MessageBoxImage.Error, MessageBoxResult.OK);

    public void ShowWarning(string title, string message) =>
        PostPrompt(title, message, MessageBoxButtons.OK, MessageBoxImage.Warning, MessageBoxResult.OK);

    public void ShowInformation(string title, string message) =>
        PostPrompt(title, message, MessageBoxButtons.OK, MessageBoxImage.Information, MessageBoxResult.OK);

    /// <summary>
    /// Posting plus observing means neither disposal, a missing owner, nor a failure while showing
    /// reaches the caller; each ends up in PostedErrors.
    /// </summary>
    private void PostPrompt(
        string title,
        string message,
        MessageBoxButtons buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult)
    {
        PostOwned(() => ObservePostedTaskAsync(ShowPromptAsync(title, message, buttons, image, defaultResult, null)));
    }

    /// <summary>
    /// Completes when the prompt closes; the string result is discarded.
    /// </summary>
    public Task MessageAsync(string title, string message) =>
        ShowPromptAsync(title, message, MessageBoxButtons.OK, MessageBoxImage.Information, MessageBoxResult.OK, null);

    public Task ErrorAsync(string title, string message) =>
        ShowPromptAsync(title, message, MessageBoxButtons.OK, MessageBoxImage.Error, MessageBoxResult.OK, null);

    /// <summary>
    /// True only for OK; Cancel, Escape, or closing the window yields null, which never equals
    /// "ok".
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message) =>
        await ShowPromptAsync(
            title,
            message,
            MessageBoxButtons.OKCancel,
            MessageBoxImage.None,
            MessageBoxResult.OK,
            null) == "ok";

    public Task<string?> InputAsync(string title, string message, string initialValue = "") =>
        ShowPromptAsync(title, message, MessageBoxButtons.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK, initialValue);

    /// <summary>
    /// Uses the given owner instead of Owner; the Yes button closes with "ok" just as OK does, so
    /// the comparison detects Yes.
    /// </summary>
    public async Task<bool> WarningQuestionAsync(Window owner, string message)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return await ShowPromptAsync(
                AppText("Warning"),
                message,
                MessageBoxButtons.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No,
                null,
                owner) == "ok";
    }

    private async Task<bool> ShowQuestionAsync(string title, string message, MessageBoxImage image, MessageBoxResult defaultResult) =>
        await ShowPromptAsync(title, message, MessageBoxButtons.YesNo, image, defaultResult, null) == "ok";

    /// <summary>
    /// Shows a prepared prompt modally over owner and completes with the value it was closed with.
    /// Two completion sources are used: result is what the caller awaits, and actual completes only
    /// once the modal ShowDialog call has returned, so close paths can wait for the platform window
    /// to finish. Cancellation closes the prompt on the dispatcher and then cancels result; if that
    /// close throws, result faults instead. Must be called on the UI thread.
    /// </summary>
    public async Task<T> ShowOwnedPromptAsync<T>(
        Window prompt,
        Window owner,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(owner);
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("Native prompt construction belongs to the UI dispatcher.");
        cancellationToken.ThrowIfCancellationRequested();

        // RunContinuationsAsynchronously stops awaiting code from running inline inside the TrySet
        // calls, which here happen in the middle of window-close handling.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var actual = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The fail callback faults the caller's task, so a close failure reported by the window or
        // by CloseOwnedPrompt reaches whoever awaits the prompt.
        var state = new OwnedPromptState(actual.Task, error => result.TrySetException(error));
        // Add throws if this window is already registered as a prompt, before any tracking or
        // event wiring takes place.
        _ownedPromptLifetimes.Add(prompt, state);
        // Only OwnedPromptWindow reports its own close start, finish and failure; for a plain
        // Window the state only sees closes started through CloseOwnedWindow.
        if (prompt is OwnedPromptWindow typedPrompt)
        {
            typedPrompt.ClosingFailure = state.Fail;
            typedPrompt.ClosingStarted = state.BeginClose;
            typedPrompt.ClosingFinished = state.EndClose;
        }
        TrackWindow(prompt);
        // The token callback may run on any thread, so the close is posted to the dispatcher; if
        // posting itself throws, result faults with that error.
        var registration = cancellationToken.Register(() =>
        {
            try
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Once ShowDialog has returned, CompleteOwnedPromptAsync publishes the
                    // outcome, so a late cancellation does nothing here.
                    if (actual.Task.IsCompleted)
                        return;
                    try
                    {
                        // failRequestOnError makes a vetoed or throwing close fault the request;
                        // the catch below faults result too, and the second TrySetException is
                        // ignored.
                        CloseOwnedWindow(prompt, failRequestOnError: true);
                        result.TrySetCanceled(cancellationToken);
                    }
                    catch (Exception error)
                    {
                        result.TrySetException(error);
                    }
                });
            }
            catch (Exception error)
            {
                result.TrySetException(error);
            }
        });
        try
        {
            // Not awaited: its outcome flows only through result and actual, so exceptions it
            // meets are stored there instead of escaping.
            _ = CompleteOwnedPromptAsync(prompt, owner, result, actual, state, cancellationToken);
            return await result.Task;
        }
        finally
        {
            // Dropping the registration once result completes means later cancellation cannot try
            // to close a prompt that has already returned.
            registration.Dispose();
        }
    }

    /// <summary>
    /// Runs the modal show and routes its outcome into result. A normal return goes through
    /// PublishModalResult, which holds it back while a close is in progress; a cancellation
    /// requested meanwhile wins over the returned value. On failure the prompt is closed first and
    /// the error stored, combined with any cleanup error.
    /// </summary>
    private async Task CompleteOwnedPromptAsync<T>(
        Window prompt,
        Window owner,
        TaskCompletionSource<T> result,
        TaskCompletionSource actual,
        OwnedPromptState state,
        CancellationToken cancellationToken)
    {
        try
        {
            var value = await prompt.ShowDialog<T>(owner);
            state.PublishModalResult(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                    result.TrySetCanceled(cancellationToken);
                else
                    result.TrySetResult(value);
            });
        }
        catch (Exception error)
        {
            try
            {
                CloseOwnedWindow(prompt, null);
                result.TrySetException(error);
            }
            catch (Exception cleanupError)
            {
                result.TrySetException(new AggregateException(error, cleanupError));
            }
        }
        finally
        {
            // actual is completed in every outcome, so code waiting on ActualCompletion is
            // released after success, failure or cancellation alike.
            actual.TrySetResult();
            // A window that still has a platform handle stays tracked so a later CloseAll can
            // retry it; otherwise its entries are removed here in case Closed has not already done
            // so.
            if (prompt.PlatformImpl is null)
                UntrackWindow(prompt);
        }
    }

    /// <summary>
    /// Closes a prompt from any thread; for a prompt registered by ShowOwnedPromptAsync the task
    /// completes only after its modal call has returned, while other windows are just closed.
    /// </summary>
    public Task CloseOwnedPromptAsync(Window prompt)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => CloseOwnedPromptOnUiAsync(prompt));
        return CloseOwnedPromptOnUiAsync(prompt);
    }

    private async Task CloseOwnedPromptOnUiAsync(Window prompt)
    {
        // The state is read before closing because the close fires Closed, which untracks the
        // window and removes this entry.
        _ownedPromptLifetimes.TryGetValue(prompt, out var state);
        CloseOwnedWindow(prompt);
        if (state is not null)
            await state.ActualCompletion;
    }

    /// <summary>
    /// Closes the prompt with a value that becomes the result of its ShowDialog call. A close that
    /// throws or is vetoed faults the awaiting task when the window is a registered prompt;
    /// otherwise the exception reaches this caller. Fail may run twice for one error, once inside
    /// CloseOwnedWindow and once here, and the second call has no further effect on result.
    /// </summary>
    public void CloseOwnedPrompt<T>(Window prompt, T result)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("Prompt results belong to the UI dispatcher.");
        _ownedPromptLifetimes.TryGetValue(prompt, out var state);
        try
        {
            CloseOwnedWindow(prompt, () => prompt.Close(result), true);
        }
        catch (Exception error)
        {
            if (state is not null)
                state.Fail(error);
            else
                throw;
        }
    }

    /// <summary>
    /// Closes every registered prompt while leaving workspace dialogs and view-model windows open,
    /// then waits for each prompt's modal call to return.
    /// </summary>
    public Task ClosePromptsAsync()
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(ClosePromptsOnUiAsync);
        return ClosePromptsOnUiAsync();
    }

    private async Task ClosePromptsOnUiAsync()
    {
        // Completions are captured first because closing untracks prompts and removes their states
        // from the dictionary.
        var actualCompletions = _ownedPromptLifetimes.Values.Select(state => state.ActualCompletion).ToArray();
        // clearOwner false keeps Owner for dialogs opened later; if any close throws, the
        // exception propagates before the wait begins.
        CloseAll(skipWorkspaceDialogs: true, clearOwner: false);
        await Task.WhenAll(actualCompletions);
    }

    /// <summary>
    /// Without an explicit owner the dialog is parented to Owner as read at show time.
    /// </summary>
    public Task ShowWorkspaceDialogAsync(
        Control content,
        string title,
        int width = 760,
        int height = 580,
        bool canResize = true,
        SizeToContent sizeToContent = SizeToContent.Manual) =>
        ShowWorkspaceDialogCoreAsync(content, null, title, width, height, canResize, sizeToContent);

    /// <summary>
    /// The explicit owner must be Owner itself or another open workspace dialog, which
    /// ShowWorkspaceOnUiAsync checks before creating anything.
    /// </summary>
    public Task ShowWorkspaceDialogAsync(
        Control content,
        Window owner,
        string title,
        int width = 760,
        int height = 580,
        bool canResize = true,
        SizeToContent sizeToContent = SizeToContent.Manual)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return ShowWorkspaceDialogCoreAsync(
            content,
            owner,
            title,
            width,
            height,
            canResize,
            sizeToContent);
    }

    /// <summary>
    /// Content must implement IWorkspaceDialog, whose initialization and close the lifetime drives.
    /// The returned task completes when the dialog has closed and its cleanup has run, on the UI
    /// thread whichever thread called.
    /// </summary>
    private Task ShowWorkspaceDialogCoreAsync(
        Control content,
        Window? owner,
        string title,
        int width,
        int height,
        bool canResize,
        SizeToContent sizeToContent)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(content);
        if (content is not IWorkspaceDialog owned)
        {
            throw new ArgumentException(
                "Workspace dialogs must own their asynchronous work.",
                nameof(content));
        }

        return Dispatcher.UIThread.CheckAccess()
            ? ShowWorkspaceOnUiAsync(
                content,
                owned,
                owner,
                title,
                width,
                height,
                canResize,
                sizeToContent)
            : Dispatcher.UIThread.InvokeAsync(() => ShowWorkspaceOnUiAsync(
                content,
                owned,
                owner,
                title,
                width,
                height,
                canResize,
                sizeToContent));
    }

    /// <summary>
    /// Completes when the hosting dialog's lifetime finishes closing; content not hosted in any
    /// workspace dialog completes at once.
    /// </summary>
    public Task CloseWorkspaceDialogAsync(Control content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => CloseWorkspaceOnUiAsync(content));
        return CloseWorkspaceOnUiAsync(content);
    }

    private Task CloseWorkspaceOnUiAsync(Control content)
        => _workspaceDialogs.Values
            .FirstOrDefault(value => value.Owns(content))?
            .CloseAsync()
            ?? Task.CompletedTask;

    /// <summary>
    /// Validates owner and content, builds the window, then runs the lifetime: initialize, show
    /// modally, and always close. Initialization happens before ShowDialog, so a dialog closed or
    /// disposed during initialization returns without ever appearing. Show and cleanup failures
    /// together become one AggregateException.
    /// </summary>
    private async Task ShowWorkspaceOnUiAsync(
        Control content,
        IWorkspaceDialog owned,
        Window? explicitOwner,
        string title,
        int width,
        int height,
        bool canResize,
        SizeToContent sizeToContent)
    {
        ThrowIfDisposed();
        var presentationOwner = explicitOwner ?? Owner;
        // An explicit owner must be visible, still have a platform handle, and be either Owner or
        // a tracked workspace dialog, which allows child dialogs stacked on another workspace
        // dialog.
        if (explicitOwner is not null &&
            (!explicitOwner.IsVisible || explicitOwner.PlatformImpl is null ||
                (explicitOwner != Owner && !_workspaceDialogs.ContainsKey(explicitOwner))))
        {
            throw new InvalidOperationException(Strings.Main_ChildDialogOwnerUnavailable);
        }
        // One control cannot be hosted in two dialogs at once, since an Avalonia control has only
        // one visual parent.
        if (_workspaceDialogs.Values.Any(value => value.Owns(content)))
        {
            throw new InvalidOperationException(
                Strings.Main_ViewAlreadyInDialog);
        }

        var window = CreateWindow(title, width, height, presentationOwner: presentationOwner);
        // Workspace dialogs are modal windows over the application, not tool
        // windows. Their owner and close requests must complete the asynchronous
        // view-model lifecycle before the platform surface is released.
        window.ClosingBehavior = WindowClosingBehavior.OwnerWindowOnly;
        // Resizing, minimizing and maximizing are allowed or refused together by the same flag.
        window.CanResize = canResize;
        window.CanMinimize = canResize;
        window.CanMaximize = canResize;
        window.SizeToContent = sizeToContent;
        // Content-sized axes get NaN so the number from CreateWindow does not fix them; for
        // example Height keeps width 760 and lets height follow content.
        if (sizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight)
            window.Width = double.NaN;
        if (sizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
            window.Height = double.NaN;
        // The window minimum becomes the larger of CreateWindow's 320 by 180 floor and the
        // content's own minimum.
        window.MinWidth = Math.Max(window.MinWidth, content.MinWidth);
        window.MinHeight = Math.Max(window.MinHeight, content.MinHeight);
        WorkspacePageTheme.SetIsEnabled(content, true);
        // Resizable dialogs host content directly; fixed ones get the themed wrapper and screen
        // clamping from SetWorkspacePresentation.
        if (canResize)
            window.Content = content;
        else
            SetWorkspacePresentation(
                window,
                content,
                width,
                height,
                sizeToContent,
                presentationOwner);

        // The lifetime is registered and tracked before initialization so a close request or
        // CloseAllAsync arriving during InitializeAsync can find it.
        var lifetime = new WorkspaceDialogLifetime(window, owned, ReportPostedError);
        _workspaceDialogs.Add(window, lifetime);
        TrackWindow(window);
        Exception? displayError = null;
        try
        {
            await lifetime.InitializeAsync();
            // Disposal or a close begun during initialization skips the show; the finally block
            // still runs the lifetime close.
            if (Volatile.Read(ref _disposed) != 0 || lifetime.IsClosing)
                return;
            var activeOwner = presentationOwner ??
                throw new InvalidOperationException(Strings.Main_DialogOwnerNotConnected);
            if (!activeOwner.IsVisible || activeOwner.PlatformImpl is null)
                throw new InvalidOperationException(Strings.Main_DialogOwnerClosed);
            // Fixed-size dialogs recompute their client size with the owner's current scaling
            // right before display.
            if (!canResize)
                ApplyWpfClientSize(window, width, height, sizeToContent, activeOwner.RenderScaling);
            await window.ShowDialog(activeOwner);
        }
        catch (Exception error)
        {
            displayError = error;
            throw;
        }
        finally
        {
            try
            {
                // Close runs on success as well; a cleanup error alone propagates unchanged, while
                // together with a display error both are wrapped.
                await lifetime.CloseAsync();
            }
            catch (Exception cleanupError) when (displayError is not null)
            {
                throw new AggregateException(Strings.Main_DialogShowAndCleanupFailed, displayError, cleanupError);
            }
            finally
            {
                // The entry stays when cleanup did not complete, so CloseAllAsync can attempt it
                // again.
                if (lifetime.IsCleanupCompleted)
                    _workspaceDialogs.Remove(window);
            }
        }
    }

    /// <summary>
    /// Checks disposal on the calling thread, then runs on the dispatcher. The result is the input
    /// text or "ok" for an accepting button, and null for a rejecting button or a close without
    /// result.
    /// </summary>
    private Task<string?> ShowPromptAsync(
        string title,
        string message,
        MessageBoxButtons buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult,
        string? initialValue,
        Window? owner = null)
    {
        ThrowIfDisposed();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return Dispatcher.UIThread.InvokeAsync(() => ShowPromptOnUiThreadAsync(
                title,
                message,
                buttons,
                image,
                defaultResult,
                initialValue,
                owner));
        }
        return ShowPromptOnUiThreadAsync(title, message, buttons, image, defaultResult, initialValue, owner);
    }

    /// <summary>
    /// Builds a content-sized prompt window, its buttons and optional input box, then shows it
    /// through ShowOwnedPromptAsync. A null initialValue means no input box; any other value,
    /// including an empty string, adds one.
    /// </summary>
    private async Task<string?> ShowPromptOnUiThreadAsync(
        string title,
        string message,
        MessageBoxButtons buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult,
        string? initialValue,
        Window? explicitOwner)
    {
        ThrowIfDisposed();
        var owner = explicitOwner ?? Owner ??
            throw new InvalidOperationException(Strings.Main_DialogOwnerNotConnected);
        var window = CreateWindow(title, 0, 0, ownedPrompt: true, presentationOwner: owner);
        // Prompts drop CreateWindow's minimum and fixed size so the window fits exactly around the
        // prompt content.
        window.MinWidth = window.MinHeight = 0;
        window.Width = window.Height = double.NaN;
        window.SizeToContent = SizeToContent.WidthAndHeight;
        TextBox? input = null;

        // Accepting buttons close with the input text, or "ok" when there is no input; rejecting
        // ones close with null and answer Escape. The button matching defaultResult gets the
        // default look and Enter, the others the secondary look. The command reads input when
        // clicked, so it sees the text box created later.
        Button PromptButton(string label, MessageBoxResult result, bool accepts)
        {
            var button = new Button
            {
                Content = label,
                MinWidth = 75,
                MinHeight = 0,
                Padding = new Thickness(4),
                Margin = new Thickness(5),
                FontSize = 12,
                FontWeight = FontWeight.Normal,
                IsCancel = !accepts,
                Command = new RelayCommand(() => CloseOwnedPrompt(window, accepts ? input?.Text ?? "ok" : null))
            };
            if (result == defaultResult)
                MarkDefaultButton(button);
            else
            {
                button.Classes.Add("secondary");
                WorkspaceDesign.UseResource(button, TemplatedControl.ForegroundProperty, "PromptButtonTextBrush");
            }
            // Attaches the standard result to the button for the prompt control's own bookkeeping.
            UserPromptControl.SetButtonResult(button, result);
            return button;
        }

        // Header and secondary-button text brushes are defined per theme variant inside the
        // prompt, so they follow a theme switch without rebuilding the window.
        var prompt = new UserPromptControl
        {
            Name = "GeneralPrompt",
            Header = title,
            HeaderFontSize = 16,
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            StandardButtons = buttons,
            StandardStatusIcon = image,
            DefaultResult = defaultResult,
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(0),
            IsAnimationEnabled = false,
            IsShadowEnabled = false,
            Resources = new ResourceDictionary
            {
                ThemeDictionaries =
                {
                    [ThemeVariant.Dark] = new ResourceDictionary
                    {
                        ["PromptHeaderBrush"] = new SolidColorBrush(Color.Parse("#E3E8ED")),
                        ["PromptButtonTextBrush"] = new SolidColorBrush(Color.Parse("#E9E9EA"))
                    },
                    [ThemeVariant.Light] = new ResourceDictionary
                    {
                        ["PromptHeaderBrush"] = new SolidColorBrush(Color.Parse("#19476F")),
                        ["PromptButtonTextBrush"] = new SolidColorBrush(Color.Parse("#191919"))
                    }
                }
            }
        };
        // The header uses the prompt-local brush, while text, canvas and tray use the
        // application-wide brushes.
        WorkspaceDesign.UseResource(prompt, UserPromptControl.HeaderForegroundProperty, "PromptHeaderBrush");
        WorkspaceDesign.UseResource(prompt, TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        WorkspaceDesign.UseResource(prompt, TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
        WorkspaceDesign.UseResource(prompt, UserPromptControl.TrayBackgroundProperty, "PelrelorWindowBrush");
        // Each standard image maps to a shared icon resource; None yields no icon, which also
        // selects the icon-less layout passed to the template below.
        var iconName = image switch
        {
            MessageBoxImage.Error => "ActiproSharedImageSourceError",
            MessageBoxImage.Information => "ActiproSharedImageSourceInformation",
            MessageBoxImage.Question => "ActiproSharedImageSourceQuestion",
            MessageBoxImage.Warning => "ActiproSharedImageSourceWarning",
            _ => null
        };
        if (iconName is not null)
            prompt.StatusIcon = new DynamicImage { Source = ImageProvider.Default.GetImageSource(iconName), Width = 32, Height = 32, Stretch = Stretch.Uniform };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Name = "PromptMessage",
            Text = message,
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            TextWrapping = TextWrapping.Wrap
        });
        // ShowInput's default of an empty string still produces an empty text box here.
        if (initialValue is not null)
        {
            input = new TextBox
            {
                Name = "PromptInput",
                Text = initialValue,
                MinWidth = 300,
                Margin = new Thickness(0, 8, 0, 0)
            };
            panel.Children.Add(input);
        }
        prompt.Content = panel;

        var promptButtons = new List<Button>();
        // YesNo produces Yes and No with access keys; any other value produces OK, plus Cancel for
        // OKCancel.
        if (buttons == MessageBoxButtons.YesNo)
        {
            promptButtons.Add(PromptButton(AccessKeyLabel(AppText("Yes"), 'Y'), MessageBoxResult.Yes, true));
            promptButtons.Add(PromptButton(AccessKeyLabel(AppText("No"), 'N'), MessageBoxResult.No, false));
        }
        else
        {
            promptButtons.Add(PromptButton(AppText("OK"), MessageBoxResult.OK, true));
            if (buttons == MessageBoxButtons.OKCancel)
                promptButtons.Add(PromptButton(AppText("Cancel"), MessageBoxResult.Cancel, false));
        }
        // On macOS the non-default buttons are reversed and the default is moved last; elsewhere
        // creation order is kept.
        prompt.ButtonItems = ButtonOrder(
            promptButtons,
            static button => button.IsDefault,
            DesktopPlatform.IsMacOS);
        ConfigureWpfPromptTemplate(prompt, image != MessageBoxImage.None);
        SetWorkspacePresentation(window, prompt, 0, 0, SizeToContent.WidthAndHeight, owner);
        // defaultResult must match exactly one created button; for example Yes with OK-only
        // buttons leaves none marked and Single throws.
        ConfigureInitialPromptFocus(window, promptButtons.Single(static button => button.IsDefault), input);
        return await ShowOwnedPromptAsync<string?>(window, owner);
    }

    /// <summary>
    /// WPF MessageBox localizes the native button labels. Avalonia's prompt
    /// control has no such metadata, so keep the values PELRELOR already owns.
    /// </summary>
    internal static string AppText(string key)
        => ViewModel.Properties.Resource.ResourceManager.GetString(key, ViewModel.Properties.Resource.Culture) ?? key;

    /// <summary>
    /// WPF exposes the access key as underscored text. Preserve existing labels such
    /// as "아니요(_N)" and "닫기(_C)" rather than replacing a Korean word with an
    /// English mnemonic.
    /// </summary>
    internal static string AccessKeyLabel(string label, char key) =>
        DesktopPlatform.IsMacOS
            ? label
            : label.StartsWith(key.ToString(), StringComparison.OrdinalIgnoreCase) ? "_" + label : $"{label}(_{key})";

    /// <summary>
    /// WPF owns button placement for each toolkit. Preserve Windows order and
    /// place the owned emphasized action at the trailing edge on macOS.
    /// </summary>
    internal static List<T> ButtonOrder<T>(
        IReadOnlyList<T> windowsOrder,
        Func<T, bool> isDefault,
        bool isMacOS) =>
        isMacOS
            ? windowsOrder.Where(item => !isDefault(item)).Reverse().Concat(windowsOrder.Where(isDefault)).ToList()
            : windowsOrder.ToList();

    /// <summary>
    /// The button identical to primary is treated as default; on macOS (OK, Cancel, Apply) with
    /// primary OK becomes Apply, Cancel, OK.
    /// </summary>
    internal static List<T> DialogButtonOrder<T>(T primary, params T[] windowsOrder) where T : class =>
        ButtonOrder(windowsOrder, button => ReferenceEquals(button, primary), DesktopPlatform.IsMacOS);

    /// <summary>
    /// The enter reference is the owned standard action; cancel remains a separate
    /// escape action. In Avalonia IsDefault is enter, while IsCancel is escape.
    /// </summary>
    internal static List<Button> DialogButtons(Button primary, Button cancel, params Button[] windowsOrder)
    {
        // The primary gets Enter and the default style, and cancel gets Escape, before ordering.
        MarkDefaultButton(primary);
        cancel.IsCancel = true;
        return DialogButtonOrder(primary, windowsOrder);
    }

    /// <summary>
    /// A default button has a stronger materialized-theme action treatment, but
    /// it is addressed by its identity. Native enter-to-close is a distinct mode,
    /// used only when the button's result is the dialog's real dismissal path.
    /// The consumers still own result translation, Korean labels, and prompt
    /// composition.
    /// </summary>
    internal enum DefaultButtonReturn
    {
        /// <summary>
        /// The button is IsDefault, so Enter anywhere in the window activates it.
        /// </summary>
        Presses,
        /// <summary>
        /// Default styling only: IsDefault is false, and a tunnelling handler swallows Enter on the
        /// button itself.
        /// </summary>
        LookOnly
    }

    /// <summary>
    /// Can be called repeatedly: the Enter handler is removed before any re-add, so handlers never
    /// stack, and switching to Presses drops it.
    /// </summary>
    internal static void MarkDefaultButton(
        Button button,
        DefaultButtonReturn returnKey = DefaultButtonReturn.Presses)
    {
        button.IsDefault = returnKey == DefaultButtonReturn.Presses;
        button.RemoveHandler(InputElement.KeyDownEvent, IgnoreReturn);
        if (returnKey == DefaultButtonReturn.LookOnly)
            button.AddHandler(InputElement.KeyDownEvent, IgnoreReturn, RoutingStrategies.Tunnel);
        button.Classes.Remove("primary");
        button.Classes.Remove("secondary");
        button.Classes.Add(DefaultButtonClass);
        WorkspaceDesign.UseResource(button, TemplatedControl.ThemeProperty, "PelrelorActionButtonTheme");
    }

    /// <summary>
    /// Marks Enter handled while tunnelling so the key never reaches the button; other keys pass
    /// through.
    /// </summary>
    private static void IgnoreReturn(object? sender, KeyEventArgs args)
    {
        if (args.Key == Key.Enter)
            args.Handled = true;
    }

    /// <summary>
    /// Focuses the input box, selecting its text, or else the default button when the prompt opens,
    /// and repeats this when a window that opened inactive becomes active. The target follows the
    /// user's later focus, and the input's caret and selection are saved when it loses focus, so
    /// refocusing returns to where the user was. All handlers detach after the focus done on
    /// activation, on close, or on hiding after opening.
    /// </summary>
    private static void ConfigureInitialPromptFocus(Window window, Button defaultButton, TextBox? input)
    {
        var target = (Control?)input ?? defaultButton;
        (int Caret, int Start, int End)? inputSelection = null;
        var initialFocusApplied = false;
        var opened = false;
        var finished = false;

        void Finish()
        {
            finished = true;
            window.Opened -= Opened;
            window.Closed -= Closed;
            window.GotFocus -= GotFocus;
            window.LosingFocus -= LosingFocus;
            window.PropertyChanged -= WindowPropertyChanged;
        }

        // Conditions are checked again after focusing, because moving focus can run handlers that
        // close or hide the window.
        void Focus()
        {
            if (window.PlatformImpl is null || !window.IsVisible ||
                TopLevel.GetTopLevel(target) != window ||
                !target.Focusable || !target.IsEffectivelyEnabled ||
                !target.IsEffectivelyVisible)
                return;

            if (!target.IsFocused && !target.Focus(NavigationMethod.Unspecified))
                return;

            if (window.PlatformImpl is null || !window.IsVisible || !target.IsFocused)
                return;

            if (target == input)
            {
                if (inputSelection is { } selection)
                {
                    // Preserve the editor's caret and selection when focus returns
                    // after it moved away.
                    var length = input.Text?.Length ?? 0;
                    // Saved positions are clamped to the current text; a caret at 10 with four
                    // characters of text lands at 4.
                    input.CaretIndex = Math.Clamp(selection.Caret, 0, length);
                    input.SelectionStart = Math.Clamp(selection.Start, 0, length);
                    input.SelectionEnd = Math.Clamp(selection.End, 0, length);
                }
                else if (!initialFocusApplied)
                    input.SelectAll();
            }
            // After the first successful focus SelectAll is not repeated, so it cannot wipe a
            // selection the user made.
            initialFocusApplied = true;
        }
        // Runs at most once and only after Opened, detaching every handler before applying focus.
        void DelayedFocus()
        {
            if (finished || !opened)
                return;
            Finish();
            Focus();
        }

        void Opened(object? sender, EventArgs args)
        {
            opened = true;
            if (window.PlatformImpl is null || !window.IsVisible)
            {
                Finish();
                return;
            }
            // An already active window gets focus once and detaches; an inactive one is focused
            // now and again when IsActive turns true.
            if (window.IsActive)
                DelayedFocus();
            else
                Focus();
        }
        void GotFocus(object? sender, FocusChangedEventArgs args)
        {
            // The target tracks any focusable control inside this window that gains focus, so
            // activation restores it instead of the initial target.
            if (args.NewFocusedElement is Control focused && focused != window &&
                focused.Focusable && TopLevel.GetTopLevel(focused) == window)
                target = focused;
        }

        void LosingFocus(object? sender, FocusChangingEventArgs args)
        {
            if (input is not null && args.OldFocusedElement == input)
                inputSelection = (input.CaretIndex, input.SelectionStart, input.SelectionEnd);
        }

        void WindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property == WindowBase.IsActiveProperty && window.IsActive)
                DelayedFocus();
            else if (opened && args.Property == Visual.IsVisibleProperty && !window.IsVisible)
                Finish();
        }

        void Closed(object? sender, EventArgs args) => Finish();

        window.Opened += Opened;
        window.Closed += Closed;
        window.GotFocus += GotFocus;
        window.LosingFocus += LosingFocus;
        window.PropertyChanged += WindowPropertyChanged;
    }

    /// <summary>
    /// Replaces the prompt template with a two-row grid: header, optional icon and a scrolling
    /// message area on top, and a right-aligned button tray below. The content presenter and button
    /// list are registered in the template name scope under their PART_ names.
    /// </summary>
    private static void ConfigureWpfPromptTemplate(UserPromptControl prompt, bool hasIcon)
    {
        // Centre the message region between the header and the footer instead
        // of pinning it above a tall empty gap.
        prompt.Template = new FuncControlTemplate<UserPromptControl>((control, scope) =>
        {
            // The star row takes the remaining height for the message, while the Auto row keeps
            // the tray at its natural height.
            var root = new Grid { RowDefinitions = new("*,Auto") };
            var content = new Grid
            {
                ColumnDefinitions = new(hasIcon ? "Auto,*" : "*"),
                RowDefinitions = new("Auto,*")
            };
            // The content area shows the prompt's Background, so the brush set on the prompt also
            // fills this grid.
            content.Bind(Panel.BackgroundProperty, new global::Avalonia.Data.Binding("Background") { Source = control });
            WorkspaceDesign.UseResource(content, Inline.ForegroundProperty, "PelrelorTextBrush");

            var header = new TextBlock
            {
                Name = "PromptHeader",
                FontSize = 16,
                FontWeight = FontWeight.Normal,
                Margin = new(hasIcon ? 10 : 20, 20, 20, 0),
                TextWrapping = TextWrapping.Wrap
            };
            header.Bind(TextBlock.TextProperty, new global::Avalonia.Data.Binding("Header") { Source = control });
            header.Bind(TextBlock.ForegroundProperty, new global::Avalonia.Data.Binding("HeaderForeground") { Source = control });
            if (hasIcon)
            {
                var icon = new IconPresenter
                {
                    Name = "PromptStatusIcon",
                    Width = 32,
                    Height = 32,
                    Margin = new(20, 20, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                icon.Bind(ContentPresenter.ContentProperty, new global::Avalonia.Data.Binding("StatusIcon") { Source = control });
                icon.Bind(ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.Binding("StatusIconTemplate") { Source = control });
                // The icon spans header and body rows so it stays beside both.
                Grid.SetRowSpan(icon, 2);
                content.Children.Add(icon);
                Grid.SetColumn(header, 1);
            }
            content.Children.Add(header);
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                // Avalonia's default collapses a StackPanel message to its top
                // edge. Keep the message and its inserted input together, but
                // vertically centered between the header and command tray.
                VerticalContentAlignment = VerticalAlignment.Center
            };
            presenter.Bind(ContentPresenter.ContentProperty, new global::Avalonia.Data.Binding("Content") { Source = control });
            scope.Register(presenter.Name, presenter);
            var body = new ScrollViewer
            {
                Name = "PromptBody",
                Content = presenter,
                Margin = new(hasIcon ? 10 : 20, hasIcon ? 10 : 20, 20, 20),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            if (hasIcon)
            {
                Grid.SetColumn(body, 1);
                // With an icon, the body is at least as tall as the header's rendered height.
                body.Bind(Layoutable.MinHeightProperty, new global::Avalonia.Data.Binding("Bounds.Height") { Source = header });
            }
            Grid.SetRow(body, 1);
            content.Children.Add(body);
            root.Children.Add(content);

            var itemsControl = new UserPromptButtonItemsControl
            {
                Name = "PART_ButtonItemsControl",
                HorizontalAlignment = HorizontalAlignment.Right,
                ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
                Template = new FuncControlTemplate<UserPromptButtonItemsControl>((items, itemsScope) =>
                {
                    var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
                    itemsPresenter.Bind(
                        ItemsPresenter.ItemsPanelProperty,
                        new global::Avalonia.Data.Binding("ItemsPanel") { Source = items });
                    itemsScope.Register(itemsPresenter.Name, itemsPresenter);
                    return itemsPresenter;
                })
            };
            scope.Register(itemsControl.Name, itemsControl);
            // The ordered buttons built for the prompt feed this list through ButtonItems.
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new global::Avalonia.Data.Binding("ButtonItems") { Source = control });
            var tray = new Border
            {
                Name = "PromptButtonTray",
                Padding = new Thickness(5),
                Child = itemsControl
            };
            tray.Bind(Border.BackgroundProperty, new global::Avalonia.Data.Binding("TrayBackground") { Source = control });
            Grid.SetRow(tray, 1);
            root.Children.Add(tray);
            return root;
        });
    }

    /// <summary>
    /// Adds the window to the owned set and, with a view model, to the view-model map; Add throws
    /// on a duplicate view model, which ShowDialog avoids by checking first. The Closed handler
    /// undoes this.
    /// </summary>
    private void TrackWindow(Window window, object? viewModel = null)
    {
        _ownedWindows.Add(window);
        if (viewModel is not null)
            _dialogs.Add(viewModel, window);
        window.Closed += (_, _) => UntrackWindow(window, viewModel);
    }

    /// <summary>
    /// Removes the window from each collection it may be in; a workspace entry stays until its
    /// cleanup completes. Prompt callbacks are cleared so the window no longer calls into its
    /// state. Without a view model, every view-model key pointing at this window is removed.
    /// </summary>
    private void UntrackWindow(Window window, object? viewModel = null)
    {
        _ownedWindows.Remove(window);
        if (_workspaceDialogs.TryGetValue(window, out var workspace) &&
            workspace.IsCleanupCompleted)
            _workspaceDialogs.Remove(window);
        _ownedPromptLifetimes.Remove(window);
        if (window is OwnedPromptWindow ownedPrompt)
        {
            ownedPrompt.ClosingFailure = null;
            ownedPrompt.ClosingStarted = ownedPrompt.ClosingFinished = null;
        }
        // If the view model now maps to a different window, that mapping is left alone.
        if (viewModel is not null && _dialogs.TryGetValue(viewModel, out var tracked) && tracked == window)
        {
            _dialogs.Remove(viewModel);
            return;
        }

        if (viewModel is null)
        {
            foreach (var key in _dialogs.Where(pair => pair.Value == window).Select(pair => pair.Key).ToArray())
                _dialogs.Remove(key);
        }
    }

    /// <summary>
    /// New windows start non-resizable, hidden from the taskbar, centred on their owner and at
    /// least 320 by 180; a null or empty title gets a fixed caption, and the icon comes from the
    /// presentation owner or Owner.
    /// </summary>
    private Window CreateWindow(
        string title,
        int width,
        int height,
        bool ownedPrompt = false,
        Window? presentationOwner = null)
    {
        var window = ownedPrompt ? new OwnedPromptWindow() : new Window();
        window.Title = string.IsNullOrEmpty(title) ? "PELRELOR" : title;
        window.Width = width;
        window.Height = height;
        window.MinWidth = 320;
        window.MinHeight = 180;
        window.CanResize = false;
        window.ShowInTaskbar = false;
        window.CanMinimize = false;
        window.CanMaximize = false;
        // Prompt and editor windows are transient surfaces. WPF opens dialogs
        // owned by the application's visible window, rather than a merely focused
        // document editor. Prefer a captured presentation owner so a closing
        // transient owner remains only the asynchronous platform parent.
        window.Icon = (presentationOwner ?? Owner)?.Icon;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WorkspaceDesign.UseResource(window, TemplatedControl.BackgroundProperty, "PelrelorWindowBrush");
        return window;
    }

    /// <summary>
    /// On Windows the client size is fixed from the metrics helper and reapplied when scaling
    /// changes; the window frame is forced to the light variant while an inner scope keeps content
    /// on the application's theme. On content-sized axes the maximum size is then capped to the
    /// owner screen's work area minus the frame.
    /// </summary>
    private void SetWorkspacePresentation(
        Window window,
        Control content,
        int width,
        int height,
        SizeToContent sizeToContent,
        Window? presentationOwner = null)
    {
        WorkspacePageTheme.SetIsEnabled(content, true);
        var dialogOwner = presentationOwner ?? Owner;
        if (OperatingSystem.IsWindows())
        {
            // Without any owner the window's own scaling is used for the first sizing.
            var initialScaling = dialogOwner?.RenderScaling ?? window.RenderScaling;
            ApplyWpfClientSize(window, width, height, sizeToContent, initialScaling);
            // Resizing after a scaling change is posted at Background priority and skipped once
            // the window has lost its platform handle.
            window.ScalingChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (window.PlatformImpl is not null)
                    ApplyWpfClientSize(window, width, height, sizeToContent, window.RenderScaling);
            }, DispatcherPriority.Background);
            // WPF's shared prompt/dialog frames ignore the active Avalonia theme,
            // including automatic operating-system changes. Give this isolated
            // Windows HWND a fixed native frame while retaining the PELRELOR client
            // surface, scale, and DPI behavior.
            window.RequestedThemeVariant = ThemeVariant.Light;
            var client = new Border { Child = content };
            WorkspaceDesign.UseResource(client, Border.BackgroundProperty, "PelrelorWindowBrush");
            WorkspaceDesign.UseResource(client, Inline.ForegroundProperty, "PelrelorTextBrush");
            var scope = new ThemeVariantScope
            {
                Child = client
            };
            // The inner scope follows the application's actual theme, overriding the forced light
            // variant for everything inside it.
            scope.Bind(
                ThemeVariantScope.RequestedThemeVariantProperty,
                new global::Avalonia.Data.Binding("ActualThemeVariant") { Source = Application.Current });
            window.Content = scope;
        }
        else
        {
            window.Content = content;
        }

        if (dialogOwner is not null)
        {
            // For example a 2880-pixel work area at scaling 1.5 is 1920 logical units, minus the
            // frame width; the cap never drops below the window minimum.
            var screen = dialogOwner.Screens.ScreenFromWindow(dialogOwner);
            if (screen is not null)
            {
                var scaling = dialogOwner.RenderScaling;
                var frame = WpfDialogWindowMetrics.FrameSize(scaling);
                // Preserve each caller's outer envelope. The client desired
                // size excludes the platform frame; the owner-scaled work area
                // measures that same platform frame and therefore needs the
                // complete clamp on both axes.
                if (sizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight)
                    window.MaxWidth = Math.Max(
                        window.MinWidth,
                        screen.WorkingArea.Width / scaling - frame.Width);
                if (sizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
                    window.MaxHeight = Math.Max(
                        window.MinHeight,
                        screen.WorkingArea.Height / scaling - frame.Height);
            }
        }
    }

    /// <summary>
    /// Windows only, and not for full content sizing; an axis is set only when it is not
    /// content-sized and its request is positive, so Height with width 760 sets only Width.
    /// </summary>
    private static void ApplyWpfClientSize(
        Window window,
        int width,
        int height,
        SizeToContent sizing,
        double scaling)
    {
        if (!OperatingSystem.IsWindows() || sizing == SizeToContent.WidthAndHeight)
            return;
        var client = WpfDialogWindowMetrics.ClientSize(width, height, scaling);
        if ((sizing == SizeToContent.Manual || sizing == SizeToContent.Height) && width > 0)
            window.Width = client.Width;
        if ((sizing == SizeToContent.Manual || sizing == SizeToContent.Width) && height > 0)
            window.Height = client.Height;
    }

    /// <summary>
    /// Blocks the caller until the task finishes. Off the UI thread it waits on the dispatcher
    /// invocation; on the UI thread it pushes a nested dispatcher frame so input and rendering keep
    /// running while the prompt is open. A frame that ends before the task completes throws
    /// OperationCanceledException.
    /// </summary>
    private T WaitForDialog<T>(Func<Task<T>> action)
    {
        ThrowIfDisposed();
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(action).GetAwaiter().GetResult();
        var task = action();
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            // The continuation runs on the thread pool, independently of the blocked UI thread,
            // and only posts the frame exit; a failure to post is reported rather than thrown.
            _ = task.ContinueWith(_ =>
            {
                try
                {
                    Dispatcher.UIThread.Post(() => frame.Continue = false);
                }
                catch (Exception error)
                {
                    ReportPostedError(error);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            Dispatcher.UIThread.PushFrame(frame);
            if (!task.IsCompleted)
                throw new OperationCanceledException("다이얼로그가 완료되기 전에 UI 실행이 종료되었습니다.");
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Disposal is checked when posting and again when the work runs; ignoreDisposed turns the
    /// first check into a silent return instead of an exception.
    /// </summary>
    private void PostOwned(Action action, bool ignoreDisposed = false)
    {
        if (ignoreDisposed)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
        }
        else
        {
            ThrowIfDisposed();
        }
        Dispatcher.UIThread.Post(() =>
        {
            // Work queued before disposal is dropped if disposal happens before it runs.
            if (Volatile.Read(ref _disposed) != 0) return;
            try
            {
                action();
            }
            catch (Exception error)
            {
                ReportPostedError(error);
            }
        });
    }

    private async Task ObservePostedTaskAsync(Task task)
    {
        try
        {
            // Awaiting here turns an exception from a fire-and-forget task into a reported error
            // instead of an unobserved fault.
            await task;
        }
        catch (Exception error)
        {
            ReportPostedError(error);
        }
    }

    /// <summary>
    /// Each subscriber is called on its own, so one throwing does not stop the rest, and its
    /// exception is queued beside the original.
    /// </summary>
    private void ReportPostedError(Exception exception)
    {
        _postedErrors.Enqueue(exception);
        var handler = ErrorOccurred;
        if (handler is null)
            return;

        foreach (EventHandler<Exception> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(this, exception);
            }
            catch (Exception reportingError)
            {
                _postedErrors.Enqueue(reportingError);
            }
        }
    }
    /// <summary>
    /// Only a tracked view model is closed; untracking then happens through the Closed handler.
    /// </summary>
    private void CloseFor(object viewModel)
    {
        if (_dialogs.TryGetValue(viewModel, out var window))
            window.Close();
    }

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    /// <summary>
    /// Synchronous disposal closes every tracked window, workspace dialogs included, without
    /// awaiting their lifetimes, blocking until done when called off the UI thread. Repeat calls
    /// skip unregistration but still run CloseAll.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            WeakReferenceMessenger.Default.UnregisterAll(this);
        if (Dispatcher.UIThread.CheckAccess())
            CloseAll();
        else
            Dispatcher.UIThread.InvokeAsync(CloseAll).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Asynchronous disposal runs on the UI thread and closes prompts first, then awaits workspace
    /// lifetimes, then closes any remaining windows.
    /// </summary>
    public ValueTask DisposeAsync()
        => new(Dispatcher.UIThread.CheckAccess()
            ? CloseAllAsync()
            : Dispatcher.UIThread.InvokeAsync(CloseAllAsync));

    private async Task CloseAllAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            WeakReferenceMessenger.Default.UnregisterAll(this);

        try
        {
            // A prompt cleanup failure ends disposal early, wrapped, before workspace dialogs are
            // touched.
            await ClosePromptsOnUiAsync();
        }
        catch (Exception error)
        {
            throw new AggregateException(Strings.Main_DialogCleanupFailed, error);
        }

        var errors = new List<Exception>();
        // Values are copied first because each close can remove entries from the dictionary.
        var workspaceClosures = _workspaceDialogs.Values
            .ToArray()
            .Select(lifetime => lifetime.CloseAsync())
            .ToArray();
        try
        {
            await Task.WhenAll(workspaceClosures);
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        try
        {
            CloseAll();
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        if (errors.Count != 0)
            throw new AggregateException(Strings.Main_DialogCleanupFailed, errors);
    }

    private void CloseAll() => CloseAll(skipWorkspaceDialogs: false);

    /// <summary>
    /// Does nothing for a window without a platform handle. The close is bracketed by BeginClose
    /// and EndClose so a modal result arriving meanwhile waits until the close ends. A window still
    /// holding its handle afterwards counts as vetoed and throws; a failure faults the prompt only
    /// when requested or when the window did close.
    /// </summary>
    private void CloseOwnedWindow(
        Window window,
        Action? close = null,
        bool failRequestOnError = false)
    {
        if (window.PlatformImpl is null)
            return;
        _ownedPromptLifetimes.TryGetValue(window, out var lifetime);
        lifetime?.BeginClose();
        try
        {
            if (close is null)
                window.Close();
            else
                close();
            if (window.PlatformImpl is not null)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Strings.Main_DialogCloseCanceled, window.Title));
        }
        catch (Exception error)
        {
            if (failRequestOnError || window.PlatformImpl is null)
                lifetime?.Fail(error);
            throw;
        }
        finally
        {
            // EndClose runs even after a failure; once Fail has run, it publishes nothing.
            lifetime?.EndClose();
        }
    }

    /// <summary>
    /// With skipWorkspaceDialogs only prompts close: workspace dialogs and windows without prompt
    /// state are skipped. Errors are gathered so every window gets a close attempt; one error is
    /// rethrown with its original stack, several are aggregated. Owner is cleared only when no
    /// tracked window remains.
    /// </summary>
    private void CloseAll(bool skipWorkspaceDialogs, bool clearOwner = true)
    {
        var errors = new List<Exception>();
        foreach (var window in _ownedWindows.ToArray())
        {
            if (skipWorkspaceDialogs &&
                (_workspaceDialogs.ContainsKey(window) || !_ownedPromptLifetimes.ContainsKey(window)))
                continue;
            try
            {
                CloseOwnedWindow(window);
            }
            catch (Exception error)
            {
                errors.Add(error);
            }
            finally
            {
                if (window.PlatformImpl is null)
                    UntrackWindow(window);
            }
        }

        if (clearOwner && _ownedWindows.Count == 0)
            Volatile.Write(ref _owner, null);
        if (errors.Count == 1)
            ExceptionDispatchInfo.Capture(errors[0]).Throw();
        if (errors.Count > 1)
            throw new AggregateException(Strings.Main_SomeDialogsNotClosed, errors);
    }

    /// <summary>
    /// Counts nested close operations for one prompt; a result published while the count is above
    /// zero is held until it returns to zero, and after Fail results are dropped.
    /// </summary>
    private sealed class OwnedPromptState
    {
        private readonly Action<Exception> _fail;
        private int _closeDepth;
        private bool _failed;
        private Action? _pendingResult;

        /// <summary>Completes after modal ShowDialog returns, not for manual prompts.</summary>
        public Task ActualCompletion { get; }

        public OwnedPromptState(Task actualCompletion, Action<Exception> fail)
        {
            _fail = fail;
            ActualCompletion = actualCompletion;
        }
        /// <summary>
        /// Closes nest: CloseOwnedWindow plus the window's own ClosingStarted give depth 2; a
        /// result arriving then is held, the first EndClose leaves 1, and the second publishes it.
        /// </summary>
        public void BeginClose() => _closeDepth++;
        public void EndClose()
        {
            // The counter is decremented even after a failure, so depth stays balanced while
            // nothing is published.
            if (--_closeDepth != 0 || _failed)
                return;
            var publish = _pendingResult;
            _pendingResult = null;
            publish?.Invoke();
        }

        public void Fail(Exception error)
        {
            _failed = true;
            _pendingResult = null;
            _fail(error);
        }

        /// <summary>
        /// A result arriving outside any close is published immediately; one arriving during a
        /// close replaces any earlier pending result.
        /// </summary>
        public void PublishModalResult(Action publish)
        {
            if (_failed)
                return;
            if (_closeDepth != 0)
                _pendingResult = publish;
            else
                publish();
        }
    }
}
