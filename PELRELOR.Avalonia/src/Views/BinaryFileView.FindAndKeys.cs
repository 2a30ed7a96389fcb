/*
 * Finds, replaces and handles keys for the paged binary view. FindNextAsync parses the search box
 * as hex or ASCII, can overwrite a match at the caret, then searches forward and wraps to the
 * start before selecting the hit. OnKeyDown turns keys into clipboard, undo/redo, bookmark,
 * insert-mode, delete and caret actions, and shows any failure in the document's ErrorText.
 * ReplaceAllAsync replaces inside the bulk search scope, then shows the count and restores the
 * caret. Each async path checks `_document` again after awaiting, because the shown document can
 * change meanwhile.
 */
using System.Buffers;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Common.IO;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl
{
    private async Task FindNextAsync(bool replace)
    {
        // Keeping a local copy lets later checks against `_document` notice that the view switched
        // documents during an await.
        var document = _document;
        if (document is null || document.IsBusy) return;
        bool ascii = _searchAscii?.IsChecked == true;
        var needle = ascii
            ? BinaryClipboard.ParseAscii(_searchText?.Text ?? "")
            : BinaryClipboard.ParseHex(_searchText?.Text ?? "");
        if (needle.Length == 0)
            throw new ArgumentException(Strings.Hex_EnterSearchBytes);
        long start = SelectedByteOffset ?? document.PageOffset;
        // A replace happens only when the bytes at the caret already equal the needle. For a
        // 2-byte needle in a 10-byte file, start 8 passes (8 <= 8) but start 9 does not.
        if (replace && !document.IsReadOnly && start <= document.Length - needle.Length
            && document.ReadRange(start, needle.Length).AsSpan().SequenceEqual(needle))
        {
            var replacement = ascii
                ? BinaryClipboard.ParseAscii(_replaceText?.Text ?? "")
                : BinaryClipboard.ParseHex(_replaceText?.Text ?? "");
            // The replacement must have the same length as the needle, so the match's offset and
            // the bytes after it keep their positions.
            if (replacement.Length != needle.Length)
                throw new ArgumentException(Strings.Hex_ReplaceSameLength);
            document.EditBytes(start, replacement, false);
            // The search resumes after the replaced bytes, so the new content is not matched again
            // at once.
            start += replacement.Length;
        }
        else if (SelectionStart.HasValue)
        {
            // Without a replace, the search starts one byte past the selection so the current
            // match is not found a second time.
            start++;
        }
        // Starting a search cancels any earlier one, so only the newest search holds
        // `_searchCancellation`.
        _searchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        try
        {
            long found = await document.FindAsync(needle, start, cancellation.Token);
            // If nothing is found, the search wraps to offset 0. It does not repeat when it
            // already began at 0, because that search covered the whole file.
            if (found < 0 && start > 0)
                found = await document.FindAsync(needle, 0, cancellation.Token);
            if (document != _document) return;
            if (found < 0)
            {
                document.ErrorText = Strings.Hex_NoMatchingBytes;
                return;
            }
            await MoveToAsync(found, false);
            // The selection is inclusive. A 4-byte match at 100 selects 100 through 103.
            SetRange(found, found + needle.Length - 1);
        }
        finally
        {
            // The field is cleared only if no newer search has replaced this token source.
            if (_searchCancellation == cancellation)
                _searchCancellation = null;
        }
    }
    /// <summary>
    /// This is an async void event handler, so exceptions are caught below and shown as the
    /// document's error text rather than thrown.
    /// </summary>
    private async void OnKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Handled) return;
        var document = _document;
        if (document is null) return;
        // Escape closes an open search flyout even while the document is busy, and focus goes back
        // to the rows.
        if (args.Key == Key.Escape && _searchFlyout?.IsOpen == true)
        {
            args.Handled = true;
            _searchFlyout.Hide();
            _rows?.Focus(NavigationMethod.Tab);
            return;
        }
        if (document.IsBusy) return;
        var macNavigation = MacNavigationKey(args);
        // MacNavigationKey may swap in a different key and modifier pair. Otherwise the raw key
        // and modifiers are used.
        var normalized = macNavigation ?? (args.Key, args.KeyModifiers);
        var key = normalized.Key;
        var modifiers = normalized.Modifiers;
        bool accelerator = modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
        bool shift = modifiers.HasFlag(KeyModifiers.Shift);
        try
        {
            if (key == Key.Escape && document.HasSearchResults)
            {
                args.Handled = true;
                ClearBulkSearchHighlights();
            }
            else if (accelerator)
            {
                args.Handled = true;
                switch (key)
                {
                    case Key.C: await CopyAsync(_asciiEditing ? "ASCII" : "HEX", false); break;
                    case Key.X: await CopyAsync(_asciiEditing ? "ASCII" : "HEX", true); break;
                    case Key.V: await PasteAsync(_asciiEditing); break;
                    // Accelerator+Z undoes, and Accelerator+Shift+Z redoes.
                    case Key.Z: RunEdit(() => { if (shift) document.Redo(); else document.Undo(); }); break;
                    case Key.Y: RunEdit(document.Redo); break;
                    case Key.F: _searchFlyout?.ShowAt(this); break;
                    case Key.B: ToggleBookmark(); break;
                    case Key.Home: await MoveToAsync(0, shift); break;
                    // Math.Max keeps the target at 0 when the document is empty.
                    case Key.End: await MoveToAsync(Math.Max(0, document.Length - 1), shift); break;
                    case Key.A:
                        if (document.Length > 0)
                        {
                            // The anchor goes to 0 first, so the range from 0 to the last byte
                            // reads as the whole file selected.
                            _selectionAnchor = 0;
                            PositionByte(document.PageOffset, true);
                            SetRange(0, document.Length - 1);
                        }
                        break;
                    default: args.Handled = false; break;
                }
            }
            else if (key == Key.F2)
            {
                args.Handled = true;
                await MoveBookmarkAsync(shift);
            }
            else if (key == Key.Insert)
            {
                args.Handled = true;
                // Insert mode toggles only on writable documents. Whenever insert mode is off, the
                // insertion caret is dropped.
                if (!document.IsReadOnly)
                    _insertMode = !_insertMode;
                if (!_insertMode)
                    _insertionOffset = null;
                if (_insertModeToggle is not null)
                    _insertModeToggle.IsChecked = _insertMode;
                RefreshEditingStatus();
            }
            else if (key is Key.Delete or Key.Back)
            {
                args.Handled = true;
                // With no insertion caret, both keys delete the selection. With the caret at the
                // end, only Backspace works, removing the last byte and putting the caret back at
                // the end.
                if (_insertionOffset == null)
                {
                    DeleteSelection();
                }
                else
                {
                    if (key == Key.Delete || document.Length == 0) return;
                    if (RunEdit(() => document.DeleteRange(document.Length - 1, 1)))
                        SetEndInsertionCaret();
                }
            }
            else if ((modifiers == KeyModifiers.None || modifiers == KeyModifiers.Shift)
                     && _insertionOffset == document.Length
                     && key is Key.Down or Key.Right or Key.PageDown or Key.End)
            {
                args.Handled = true;
                SetEndInsertionCaret();
            }
            else if (modifiers == KeyModifiers.None || modifiers == KeyModifiers.Shift)
            {
                var current = _insertionOffset ?? SelectedByteOffset ?? document.PageOffset;
                // Targets are clamped to the file. With 16 bytes per line and current 37, Home
                // gives 32. End gives 37 + min(10, Length-1-37), which is 47 in a long file. Down
                // in a 40-byte file gives 37 + min(16, 2) = 39. A result of -1 means the key is
                // not navigation and stays unhandled.
                long target = key switch
                {
                    Key.Left => Math.Max(0, current - 1),
                    Key.Right => Math.Min(Math.Max(0, document.Length - 1), current + 1),
                    Key.Up => Math.Max(0, current - document.BytesPerLine),
                    Key.Down => current + Math.Min(document.BytesPerLine, Math.Max(0, document.Length - 1 - current)),
                    Key.Home => current / document.BytesPerLine * document.BytesPerLine,
                    Key.End => current + Math.Min(document.BytesPerLine - 1 - current % document.BytesPerLine, Math.Max(0, document.Length - 1 - current)),
                    Key.PageUp => Math.Max(0, current - document.PageSize),
                    Key.PageDown => current + Math.Min(document.PageSize, Math.Max(0, document.Length - 1 - current)),
                    _ => -1
                };
                if (target >= 0)
                {
                    args.Handled = true;
                    await MoveToAsync(target, shift);
                }
            }
        }
        catch (Exception ex)
        {
            if (_document == document) document.ErrorText = ex.Message;
        }
    }
    /// <summary>
    /// Replaces every match of the bulk search pattern within the current scope through the
    /// document, then updates the status text and caret.
    /// </summary>
    public async Task ReplaceAllAsync(
        PagedBinaryFileVM document, CancellationToken token) {
        var needle = ReadBulkSearchPattern();
        var replacement = (_searchAscii?.IsChecked == true
            ? BinaryClipboard.ParseAscii(_replaceText?.Text ?? "")
            : BinaryClipboard.ParseHex(_replaceText?.Text ?? ""));
        var scope = BulkSearchScope(document);
        BulkSearchScopeLength = scope.Length;
        // A snapshot of the generation lets the finally block clear the flag only when no newer
        // bulk search has started and the document is unchanged.
        var generation = _bulkSearchGeneration;
        _bulkApplyingReplacement = true;
        long count;
        try {
            count = await document.ReplaceAllAsync(
                needle, replacement, scope.Offset, scope.Length, token);
        }
        finally {
            if (_document == document && generation == _bulkSearchGeneration)
                _bulkApplyingReplacement = false;
        }
        // A switched document or a cancelled token skips all UI updates.
        if (_document != document || token.IsCancellationRequested) return;
        if (_bulkStatus is not null)
            _bulkStatus.Text = string.Format(
                CultureInfo.CurrentCulture,
                Strings.Hex_ReplaceAllCompleted,
                count);
        // The cursor is clamped to the last byte in case the replacements changed the document
        // length.
        if (document.Length > 0
            && SelectedByteOffset is { } cursor) {
            await MoveToAsync(Math.Min(cursor, document.Length - 1), false);
        }
        RefreshBulkSearchPresentation();
    }
}
