/*
 * Mirrors a chat message collection, a tool-call collection and the login and streaming flags into
 * a WebView page by building and running JavaScript. Every change captures an immutable Snapshot
 * as the desired state and bumps a revision. A single drain loop diffs the last rendered snapshot
 * against the desired one and runs the script through the supplied delegate. It repeats until no
 * newer revision has arrived. A generation counter discards renders made for a page that has since
 * reloaded, become unavailable or been disposed. Nothing is sent before PageReadyAsync; until then
 * changes only update the desired snapshot.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using PELRELOR.ViewModel.Models.ProbeCopilotModels;

namespace PELRELOR.ViewModel.AI;

/// <summary>WebView transcript mutations reconciled with their displayed state.</summary>
public sealed class ProbeWebTranscriptPresenter : IDisposable {
    private readonly ObservableCollection<ChatMessageItem> _messages;
    private readonly ObservableCollection<ProbeToolCallItem> _tools;
    private readonly INotifyPropertyChanged _state;
    private readonly Func<bool> _isLogin;
    private readonly Func<bool> _isStreaming;
    private readonly Func<string, Task> _execute;
    /// <summary>
    /// Arrival sequence number per item, keyed by reference, so messages and tools interleave by
    /// when they were first seen, and two items that compare equal still get separate positions.
    /// </summary>
    private readonly Dictionary<object, long> _order = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<ChatMessageItem> _observedMessages = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<ProbeToolCallItem> _observedTools = new(ReferenceEqualityComparer.Instance);
    private readonly object _gate = new();
    /// <summary>
    /// _revision grows on every desired-state change; _generation grows whenever the page's known
    /// content is discarded, marking in-flight scripts as stale.
    /// </summary>
    private long _sequence, _revision, _generation;
    /// <summary>
    /// A null _rendered means the page's content is unknown, which forces BuildScript into a full
    /// render.
    /// </summary>
    private Snapshot _desired = null!, _rendered;
    /// <summary>
    /// _draining keeps at most one DrainAsync loop running at a time.
    /// </summary>
    private bool _ready, _dark, _disposed, _draining;
    private string? _localization;
    /// <summary>
    /// Completion of the current or most recent drain loop; FlushAsync hands it out.
    /// </summary>
    private TaskCompletionSource? _drain;

    /// <summary>Follows the assistant's messages, tool calls, login and streaming state.</summary>
    public ProbeWebTranscriptPresenter(ToolWindowViewModel.AIAssistantVM assistant, Func<string, Task> executeScript)
        : this(assistant.Messages, assistant.ToolCalls, assistant, () => assistant.IsLogin, () => assistant.IsStreaming, executeScript) { }

    internal ProbeWebTranscriptPresenter(
        ObservableCollection<ChatMessageItem> messages,
        ObservableCollection<ProbeToolCallItem> tools,
        INotifyPropertyChanged state,
        Func<bool> isLogin,
        Func<bool> isStreaming,
        Func<string, Task> executeScript) {
        _messages = messages;
        _tools = tools;
        _state = state;
        _isLogin = isLogin;
        _isStreaming = isStreaming;
        _execute = executeScript ?? throw new ArgumentNullException(nameof(executeScript));
        // SynchronizeItems must run before Capture, because Capture looks up every item in _order
        // and would throw on an item without a sequence number.
        SynchronizeItems();
        _desired = Capture();
        _messages.CollectionChanged += OnCollectionChanged;
        _tools.CollectionChanged += OnCollectionChanged;
        _state.PropertyChanged += OnStateChanged;
    }

    /// <summary>
    /// Raised when the script delegate throws while its generation is still current; the page is
    /// then treated as not ready.
    /// </summary>
    public event EventHandler<Exception>? ScriptFailed;

    /// <summary>
    /// The first call after the page was unavailable bumps the generation and clears _rendered, so
    /// the next drain re-sends localization, theme and the whole transcript. Later calls only
    /// update theme and localization. The returned task may belong to a loop that was already
    /// running.
    /// </summary>
    public Task PageReadyAsync(bool isDark, IReadOnlyDictionary<string, string>? localization = null) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var serialized = localization is null ? null : JsonSerializer.Serialize(localization);
        lock (_gate) {
            if (!_ready) {
                _ready = true;
                _generation++;
                _rendered = null!;
            }
            _dark = isDark;
            _localization = serialized;
            _revision++;
        }
        StartDrain();
        return FlushAsync();
    }

    /// <summary>
    /// Starts and stops no drain; a running loop sees _ready false at its next check, and any
    /// script it is awaiting no longer counts as rendered because the generation moved.
    /// </summary>
    public void PageUnavailable() {
        lock (_gate) {
            _ready = false;
            _generation++;
            _rendered = null!;
        }
    }

    public Task SetThemeAsync(bool isDark) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate) {
            // The revision only moves on a real change, so an unchanged theme leaves a finished
            // drain with nothing to send.
            if (_dark != isDark) {
                _dark = isDark;
                _revision++;
            }
        }
        StartDrain();
        return FlushAsync();
    }

    public Task FlushAsync() {
        // Without any drain yet, this is a completed task; after a failed drain it stays faulted
        // until a new drain starts.
        lock (_gate) return _drain?.Task ?? Task.CompletedTask;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) {
        if (_disposed) return;
        // Items must have order numbers before Changed calls Capture.
        SynchronizeItems();
        Changed();
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e) {
        // A null or empty property name means all properties changed, so it is treated like a
        // change to IsLogin or IsStreaming.
        if (!_disposed && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is nameof(ToolWindowViewModel.AIAssistantVM.IsLogin) or nameof(ToolWindowViewModel.AIAssistantVM.IsStreaming))) Changed();
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e) {
        if (!_disposed) Changed();
    }

    private void Changed() {
        // Captured outside the lock on the thread that raised the event; only the swap of _desired
        // is guarded.
        var desired = Capture();
        lock (_gate) {
            _desired = desired;
            _revision++;
        }
        StartDrain();
    }

    /// <summary>
    /// Drops handlers and order numbers for items that left the collections, then numbers new ones.
    /// Numbers are never reused. With messages A=1, B=2 and tool T=3, removing T and adding it back
    /// gives T=4, placing it after B.
    /// </summary>
    private void SynchronizeItems() {
        foreach (var old in _observedMessages.Where(item => !_messages.Contains(item)).ToArray()) {
            old.PropertyChanged -= OnItemChanged;
            _observedMessages.Remove(old);
            _order.Remove(old);
        }
        foreach (var old in _observedTools.Where(item => !_tools.Contains(item)).ToArray()) {
            old.PropertyChanged -= OnItemChanged;
            _observedTools.Remove(old);
            _order.Remove(old);
        }

        foreach (var item in _messages)
            if (_observedMessages.Add(item)) { _order.Add(item, ++_sequence); item.PropertyChanged += OnItemChanged; }
        foreach (var item in _tools)
            if (_observedTools.Add(item)) { _order.Add(item, ++_sequence); item.PropertyChanged += OnItemChanged; }
    }

    private Snapshot Capture() {
        var entries = new List<Entry>(_messages.Count + _tools.Count);
        foreach (var item in _messages)
            entries.Add(new(_order[item], false, item.Id, item.Message,
                item.Alignment == MessageAlignment.Right, item.IsStreaming, false, false));
        foreach (var tool in _tools)
            entries.Add(new(_order[tool], true, tool.Id, tool.DisplayName,
                false, tool.IsRunning, tool.IsCancelled, tool.HasError));
        // Orders are unique, so the unstable sort still gives a fixed order. With A=1, B=3 and T=2
        // the result is A, T, B.
        entries.Sort((left, right) => left.Order.CompareTo(right.Order));
        // Dark and Localization are placeholders here; DrainAsync fills them from _dark and
        // _localization.
        return new(entries.ToArray(), _isLogin(), _isStreaming(), false, null);
    }

    private void StartDrain() {
        TaskCompletionSource drain;
        lock (_gate) {
            if (_disposed || !_ready || _draining) return;
            _draining = true;
            _drain = drain = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Reading task.Exception marks a fault as observed when nobody awaits FlushAsync.
            drain.Task.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        _ = DrainAsync(drain);
    }

    /// <summary>
    /// Reads the desired and rendered state under the lock, builds and runs the script outside it,
    /// then records the result. It exits only if nothing changed during the await; otherwise it
    /// diffs again from the state just rendered.
    /// </summary>
    private async Task DrainAsync(TaskCompletionSource completion) {
        try {
            while (true) {
                Snapshot target;
                Snapshot? previous;
                long revision, generation;
                lock (_gate) {
                    if (_disposed || !_ready) { FinishDrain(completion); return; }
                    target = _desired with { Dark = _dark, Localization = _localization };
                    previous = _rendered;
                    revision = _revision;
                    generation = _generation;
                }

                var script = BuildScript(previous, target);
                if (script.Length > 0)
                    try { await _execute(script); }
                    catch when (IsStale(generation)) { continue; }

                lock (_gate) {
                    // Example: revision 5 is sent and Changed moves it to 6 during the await.
                    // Snapshot 5 becomes _rendered and the next pass sends only the difference to
                    // snapshot 6.
                    if (generation == _generation) _rendered = target;
                    if (_disposed || !_ready || (generation == _generation && revision == _revision)) {
                        FinishDrain(completion);
                        return;
                    }
                }
            }
        } catch (Exception exception) {
            // A failure for the current page marks it unavailable, so only another PageReadyAsync
            // resumes rendering.
            lock (_gate) { _ready = false; _rendered = null!; _draining = false; }
            completion.TrySetException(exception);
            try { ScriptFailed?.Invoke(this, exception); }
            catch { }
        }
    }

    /// <summary>
    /// Emits i18n and theme only when they changed, then a full or incremental transcript update,
    /// then the typing indicator. An empty result lets DrainAsync skip the call.
    /// </summary>
    private static string BuildScript(Snapshot? previous, Snapshot target) {
        var script = new StringBuilder();
        if (previous is null || previous.Localization != target.Localization)
            script.Append("window.i18n=").Append(target.Localization ?? "{}").Append(';');
        if (previous is null || previous.Dark != target.Dark) JavaScript("applyTheme", target.Dark);

        var old = previous?.Entries ?? [];
        var removed = Array.Empty<Entry>();
        var fullRender = previous is null;
        // Only tool entries can be removed incrementally; a removed message stays in old and later
        // breaks the identity check, forcing a full render.
        if (!fullRender) {
            var desiredOrders = target.Entries.Select(entry => entry.Order).ToHashSet();
            removed = previous!.Entries.Where(entry => entry.Tool && !desiredOrders.Contains(entry.Order)).ToArray();
            // A removed tool whose Id reappears under a new order would be removed by Id along
            // with its replacement, so everything is redrawn.
            if (removed.Any(entry => target.Entries.Any(item => item.Tool && item.Id == entry.Id))) fullRender = true;
            old = previous.Entries.Where(entry => !entry.Tool || desiredOrders.Contains(entry.Order)).ToArray();
            if (old.Length > target.Entries.Length) fullRender = true;
        }
        // Incremental updates need the surviving old entries to be an identity prefix of the
        // target. For example, [A,B] to [A,B,C] appends C, but [A,B] to [A,C] mismatches at index
        // 1.
        if (!fullRender)
            for (var index = 0; index < old.Length; index++)
                if (!old[index].SameIdentity(target.Entries[index])) { fullRender = true; break; }

        if (fullRender) {
            JavaScript("clearChat");
            script.Append("StateManager.resetState();");
            if (target.Entries.Length == 0) JavaScript("updateLoginStatus", target.Login);
            else {
                script.Append("StateManager.setWelcomeVisible(false);StateManager.setConversationStarted(true);");
                foreach (var entry in target.Entries) AppendEntry(entry);
            }
        } else {
            foreach (var entry in removed) JavaScript("removeSystemMessage", entry.Id);
            // The first entries after an empty transcript replace the welcome and login view.
            if (target.Entries.Length > 0 && previous!.Entries.Length == 0)
                script.Append("clearChat();StateManager.setWelcomeVisible(false);StateManager.setConversationStarted(true);");
            for (var index = 0; index < target.Entries.Length; index++) {
                var entry = target.Entries[index];
                if (index >= old.Length) { AppendEntry(entry); continue; }
                // Record equality compares every field, so untouched entries emit nothing.
                if (entry == old[index]) continue;
                if (entry.Tool)
                    JavaScript("updateSystemMessage", entry.Id, entry.Running, entry.Cancelled, entry.Error);
                else if (entry.Text != old[index].Text) JavaScript("updateMessage", entry.Id, entry.Text);
            }
            // Emptying the transcript incrementally resets state and shows the login status again,
            // which is also refreshed when the view is empty and login or localization changed.
            if (target.Entries.Length == 0 && removed.Length > 0) script.Append("StateManager.resetState();");
            if (target.Entries.Length == 0 && (removed.Length > 0 || previous!.Login != target.Login || previous.Localization != target.Localization))
                JavaScript("updateLoginStatus", target.Login);
        }
        if (previous is null || previous.Streaming != target.Streaming)
            JavaScript(target.Streaming ? "showTypingIndicator" : "hideTypingIndicator");
        return script.Length == 0 ? string.Empty : "(()=>{" + script + "})();";

        // Arguments are JSON-serialized, so strings arrive quoted and escaped: ("updateMessage",
        // "m1", "hi") gives updateMessage("m1","hi");.
        void JavaScript(string function, params object?[] args) =>
            script.Append(function).Append('(').Append(string.Join(',', args.Select(arg => JsonSerializer.Serialize(arg)))).Append(");");

        void AppendEntry(Entry entry) {
            if (entry.Tool) {
                JavaScript("addSystemMessage", entry.Id, entry.Text, entry.Running);
                // addSystemMessage carries only the running flag, so cancellation and error need a
                // follow-up update.
                if (entry.Cancelled || entry.Error)
                    JavaScript("updateSystemMessage", entry.Id, entry.Running, entry.Cancelled, entry.Error);
            } else JavaScript("addMessage", entry.Text, entry.User, entry.Id);
        }
    }

    public void Dispose() {
        if (_disposed) return;
        // Bumping the generation makes an in-flight drain discard its result and finish at its
        // next check.
        lock (_gate) {
            _disposed = true;
            _ready = false;
            _generation++;
            _rendered = null!;
        }
        _messages.CollectionChanged -= OnCollectionChanged;
        _tools.CollectionChanged -= OnCollectionChanged;
        _state.PropertyChanged -= OnStateChanged;
        foreach (var item in _observedMessages) item.PropertyChanged -= OnItemChanged;
        foreach (var item in _observedTools) item.PropertyChanged -= OnItemChanged;
        _observedMessages.Clear();
        _observedTools.Clear();
        _order.Clear();
    }

    /// <summary>
    /// Called with _gate held.
    /// </summary>
    private void FinishDrain(TaskCompletionSource completion) {
        _draining = false;
        completion.TrySetResult();
    }

    private bool IsStale(long generation) {
        lock (_gate) return generation != _generation || _disposed;
    }

    private sealed record Snapshot(Entry[] Entries, bool Login, bool Streaming, bool Dark, string? Localization);

    private sealed record Entry(long Order, bool Tool, string Id, string Text, bool User,
        bool Running, bool Cancelled, bool Error) {
        /// <summary>
        /// For tools the display text is part of identity because updateSystemMessage cannot change
        /// it; renaming a tool forces a full render, while message text changes go through
        /// updateMessage.
        /// </summary>
        public bool SameIdentity(Entry other) => Order == other.Order && Tool == other.Tool && Id == other.Id && User == other.User && (!Tool || Text == other.Text);
    }
}
