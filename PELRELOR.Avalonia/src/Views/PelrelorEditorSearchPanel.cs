/*
 * Builds a non-modal find UI (query box, match-case and regex toggles, previous/next/close
 * buttons, status line) and shows it in a flyout anchored to the editor. Each search runs on the
 * UI thread against a text snapshot of the editor document. Matching is delegated to
 * PelrelorSnapshotSearch under a 300 ms budget and a document size cap, and the hit is then
 * selected and revealed. The last selected match and its document version are remembered, so a
 * repeated forward search on an unchanged empty match steps past it. Any query or option change
 * clears that memory. Search errors and timeouts are reported through the status text and
 * ErrorMessage instead of propagating.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Services;
using PELRELOR.Contracts.Control;
using PELRELOR.ViewModel.Control;
using AvaloniaEdit.Document;
using PELRELOR.ViewModel.Properties;
using Strings = PELRELOR.Avalonia.Properties.Strings;

namespace PELRELOR.Avalonia.Views;

/// <summary>快照编辑器的非模态查找面板,以弹出窗口锚定在编辑器上;实际查找委托 PelrelorSnapshotSearch。</summary>
public sealed class PelrelorEditorSearchPanel : UserControl, IDisposable
{
    /// <summary>
    /// Documents longer than this are refused with a status error before any search runs.
    /// </summary>
    private const int _maxSearchTextLength = 200000;
    /// <summary>
    /// Count argument passed to each chunked call during a backward scan; forward searches pass 1
    /// and only use the first match.
    /// </summary>
    private const int _searchChunkSize = 200;
    /// <summary>
    /// Enforced both as the cancellation token's timeout and by a stopwatch check between search
    /// calls.
    /// </summary>
    private static readonly TimeSpan _searchTimeout = TimeSpan.FromMilliseconds(300);

    private readonly PelrelorTextEditor _editor;
    private readonly Flyout _flyout;
    private readonly TextBox _query;
    private readonly CheckBox _matchCase;
    private readonly CheckBox _regex;
    private readonly TextBlock _status;
    /// <summary>
    /// Selection made by the last successful search; paired with _lastVersion, and both are always
    /// set or cleared together.
    /// </summary>
    private PelrelorEditorSelection? _lastMatch;
    private ITextSourceVersion? _lastVersion;
    private bool _disposed;

    internal PelrelorEditorSearchPanel(PelrelorTextEditor editor)
    {
        _editor = editor;
        Name = "EditorSearchPanel";
        MinWidth = 280;
        MaxWidth = 440;
        var panel = new StackPanel { Spacing = 6 };

        _query = new TextBox
        {
            Name = "EditorSearchQuery",
            PlaceholderText = Strings.Hex_EditorSearchPlaceholder,
            MaxLength = 4096,
            MinWidth = 260,
            FontSize = 13,
        };
        // Editing the query only drops the remembered match and updates the status; searching
        // waits for Enter or a button.
        _query.TextChanged += (_, _) =>
        {
            InvalidateSnapshot();
        };
        _query.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                _editor.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Shift+Enter searches backwards and plain Enter forwards; marking the key handled
                // stops it routing further.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    FindPrevious();
                }
                else
                {
                    FindNext();
                }
                e.Handled = true;
            }
        };
        panel.Children.Add(_query);

        var options = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 6 };
        _matchCase = new CheckBox
        {
            Name = "EditorSearchMatchCase",
            Content = Strings.Hex_EditorSearchMatchCase,
            FontSize = 12,
        };
        _regex = new CheckBox
        {
            Name = "EditorSearchRegex",
            Content = Strings.Hex_EditorSearchRegex,
            FontSize = 12,
        };
        // Toggling an option invalidates for the same reason as a query edit: the remembered match
        // may no longer match.
        _matchCase.IsCheckedChanged += (_, _) => InvalidateSnapshot();
        _regex.IsCheckedChanged += (_, _) => InvalidateSnapshot();
        options.Children.Add(_matchCase);
        options.Children.Add(_regex);
        options.Children.Add(ActionButton("EditorSearchPrevious", Strings.Hex_EditorSearchPrevious, () => FindPrevious()));
        options.Children.Add(ActionButton("EditorSearchNext", Strings.Hex_EditorSearchNext, () => FindNext()));
        options.Children.Add(ActionButton("EditorSearchClose", Resource.Close, Close));
        panel.Children.Add(options);

        _status = new TextBlock
        {
            Name = "EditorSearchStatus",
            FontSize = 12,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 420,
            Text = CommandKeys.ReturnKeyNames(Strings.Hex_EditorSearchKeyHint),
        };
        panel.Children.Add(_status);
        Content = panel;
        // The panel hosts itself as the flyout content.
        var flyout = new Flyout
        {
            Content = this,
        };
        flyout.Placement = PlacementMode.TopEdgeAlignedRight;
        _flyout = flyout;
    }

    public bool IsOpened => !_disposed && _flyout.IsOpen;

    public string SearchPattern
    {
        get => _query.Text ?? string.Empty;
        set => _query.Text = value ?? string.Empty;
    }

    public bool MatchCase
    {
        get => _matchCase.IsChecked == true;
        set => _matchCase.IsChecked = value;
    }

    public bool UseRegex
    {
        get => _regex.IsChecked == true;
        set => _regex.IsChecked = value;
    }

    public string? ErrorMessage { get; private set; }

    public string StatusMessage => _status.Text ?? string.Empty;

    public void Open()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Opening is silently skipped while the editor is not in the visual tree.
        if (!_editor.IsAttachedToVisualTree())
        {
            return;
        }

        _flyout.ShowAt(_editor);
        // Focus and select-all are posted at Loaded priority instead of running immediately, and
        // are skipped if the panel was closed or disposed in between.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsOpened)
            {
                return;
            }

            _query.Focus();
            _query.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    public void Close() => _flyout.Hide();

    public void InvalidateSnapshot()
    {
        if (_disposed)
        {
            return;
        }

        _lastMatch = null;
        _lastVersion = null;
        if (IsOpened)
        {
            // The hint only appears while the panel is visible, naming Return on macOS and Enter
            // elsewhere.
            SetStatus(DesktopPlatform.IsMacOS
                ? Strings.Hex_EditorSearchChangedReturn
                : Strings.Hex_EditorSearchChangedEnter);
        }
    }

    public PelrelorEditorSelection? FindNext()
    {
        return Find(previous: false);
    }

    public PelrelorEditorSelection? FindPrevious()
    {
        return Find(previous: true);
    }

    private PelrelorEditorSelection? Find(bool previous)
    {
        // Both checks throw rather than report: disposal, and calls from off the UI thread that
        // would read editor state.
        ObjectDisposedException.ThrowIf(_disposed, this);
        Dispatcher.UIThread.VerifyAccess();
        if (SearchPattern.Length == 0)
        {
            SetStatus(Strings.Hex_EditorSearchEnterText);
            return null;
        }

        var document = _editor.Document;
        if (document.TextLength > _maxSearchTextLength)
        {
            SetStatus(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Hex_EditorSearchTooLarge, _maxSearchTextLength), error: true);
            return null;
        }

        // Version and text are captured together so SelectMatch can detect edits that land between
        // searching and selecting.
        var version = document.Version;
        var text = document.Text;
        var offset = _editor.SelectionStart;
        var length = _editor.SelectionLength;
        // The search counts as continued only when the selection still equals the remembered match
        // in the same version. For example, an empty match at 10 selected in version V, still
        // (10,0) in V, is continued.
        var continued = _lastVersion == version && _lastMatch == new PelrelorEditorSelection(offset, length);
        using var cancellation = new CancellationTokenSource(_searchTimeout);
        try
        {
            var elapsed = Stopwatch.StartNew();
            // Throws on token cancellation, or once the stopwatch passes the budget even if the
            // token has not yet fired.
            void ThrowIfSearchExpired()
            {
                cancellation.Token.ThrowIfCancellationRequested();
                if (elapsed.Elapsed > _searchTimeout)
                {
                    throw new OperationCanceledException(cancellation.Token);
                }
            }

            // Backward search scans the whole document from 0 in chunks. It tracks the last match
            // starting before the selection start and the last match overall, so it wraps to the
            // document's final match when none precede the selection.
            if (previous)
            {
                SerialSearchMatch? lastBeforeSelection = null, lastInDocument = null;
                for (var searchOffset = 0; searchOffset <= text.Length;)
                {
                    ThrowIfSearchExpired();
                    var searchResult = PelrelorSnapshotSearch.Find(text, SearchPattern, MatchCase,
                        UseRegex, searchOffset, _searchChunkSize, cancellation.Token);
                    foreach (var candidate in searchResult.Matches)
                    {
                        // A strict comparison against the selection start excludes the currently
                        // selected match, so repeated presses step backwards.
                        if (candidate.Offset < offset)
                        {
                            lastBeforeSelection = candidate;
                        }

                        lastInDocument = candidate;
                    }

                    // Stops when the search reports no further matches or returns an empty chunk.
                    if (!searchResult.HasMore || searchResult.Matches.Count == 0)
                    {
                        break;
                    }

                    // The next chunk starts just past this chunk's last match; for example, a
                    // match at 40 of length 3 restarts the scan at 43.
                    var lastMatch = searchResult.Matches[^1];
                    // A match at the very end of the text cannot be advanced past, so the loop
                    // ends there.
                    if (lastMatch.Offset == text.Length)
                    {
                        break;
                    }

                    // 零长度命中至少推进一个字符,避免原地重复查找。
                    searchOffset = lastMatch.Offset + Math.Max(1, lastMatch.Length);
                }

                var match = lastBeforeSelection ?? lastInDocument;
                ThrowIfSearchExpired();
                return SelectMatch(match, document, version);
            }

            // Forward search starts at the selection end; for example, selection (10,3) searches
            // from 13.
            int? searchAt = offset + length;
            // Searching again from an unchanged empty match at 10 would find it again, so the
            // search starts at 11.
            if (continued && length == 0)
            {
                searchAt++;
            }

            SerialSearchMatch? forwardMatch;
            // Only reachable through that increment; for example, an empty match at 100 in a
            // 100-character text gives 101, so the wrap below restarts from 0.
            if (searchAt > text.Length)
            {
                forwardMatch = null;
            }
            else
            {
                forwardMatch = PelrelorSnapshotSearch.Find(text, SearchPattern, MatchCase, UseRegex,
                    searchAt.Value, 1, cancellation.Token).Matches.FirstOrDefault();
            }

            // Wraps around to the document start unless the first attempt already began at 0.
            if (forwardMatch == null && searchAt != 0)
            {
                ThrowIfSearchExpired();
                forwardMatch = PelrelorSnapshotSearch.Find(text, SearchPattern, MatchCase, UseRegex,
                    0, 1, cancellation.Token).Matches.FirstOrDefault();
            }

            ThrowIfSearchExpired();
            if (forwardMatch == null)
            {
                _lastMatch = null;
                _lastVersion = null;
                SetStatus(Strings.Hex_EditorSearchNoResults);
                return null;
            }

            return SelectMatch(forwardMatch, document, version);
        }
        catch (RegexMatchTimeoutException)
        {
            SetStatus(Strings.Hex_EditorSearchRegexTimeout, error: true);
        }
        catch (OperationCanceledException)
        {
            SetStatus(Strings.Hex_EditorSearchTimeout, error: true);
        }
        catch (ArgumentException ex)
        {
            // Argument errors from the search are shown with their message inside the localized
            // pattern-error text.
            SetStatus(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Hex_EditorSearchPatternError, ex.Message), error: true);
        }
        catch (InvalidOperationException ex)
        {
            SetStatus(ex.Message, error: true);
        }

        // Every caught failure returns null and leaves the remembered match as it was.
        return null;
    }

    /// <summary>
    /// Null clears the remembered match. Otherwise the document's identity and version are checked
    /// before selecting, passed as a callback into TrySelectRange, and checked again after
    /// revealing. A swap or edit seen at any of these points reports changed data instead of
    /// remembering a stale match.
    /// </summary>
    private PelrelorEditorSelection? SelectMatch(SerialSearchMatch? match, TextDocument document,
        ITextSourceVersion version)
    {
        bool DocumentIsCurrent() => !_disposed
            && ReferenceEquals(_editor.Document, document)
            && document.Version == version;

        if (match == null)
        {
            _lastMatch = null;
            _lastVersion = null;
            SetStatus(Strings.Hex_EditorSearchNoResults);
            return null;
        }

        if (!DocumentIsCurrent() || !_editor.TrySelectRange(match.Offset, match.Length, DocumentIsCurrent))
        {
            SetStatus(Strings.Hex_EditorSearchDataChanged);
            return null;
        }

        _editor.RevealSelection();
        if (!DocumentIsCurrent())
        {
            SetStatus(Strings.Hex_EditorSearchDataChanged);
            return null;
        }

        _lastMatch = new PelrelorEditorSelection(match.Offset, match.Length);
        _lastVersion = version;
        // Reports the match's line, column and length as supplied by the search result.
        SetStatus(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.Hex_EditorSearchMatchPosition, match.Line, match.Column, match.Length));
        return _lastMatch;
    }

    /// <summary>
    /// An error sets ErrorMessage and an orange-red foreground; anything else clears both, with
    /// ClearValue restoring the styled colour.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        ErrorMessage = error ? message : null;
        _status.Text = message;
        if (error)
        {
            _status.Foreground = global::Avalonia.Media.Brushes.OrangeRed;
        }
        else
        {
            _status.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    /// <summary>
    /// Buttons carry the "secondary" style class, and clicking invokes the action without its event
    /// arguments.
    /// </summary>
    private static Button ActionButton(string name, string caption, Action action)
    {
        var button = new Button
        {
            Name = name,
            Content = caption,
            Padding = new global::Avalonia.Thickness(6, 2),
            MinHeight = 26,
            FontSize = 12,
        };
        button.Classes.Add("secondary");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Idempotent. The flyout closes before the disposed flag is set. Afterwards InvalidateSnapshot
    /// does nothing, while Open and Find throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Close();
        _disposed = true;
        // Detaches the panel from the flyout.
        _flyout.Content = null;
    }
}
