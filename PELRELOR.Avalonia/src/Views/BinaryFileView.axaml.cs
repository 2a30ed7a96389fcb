/*
 * Handles editing input for a hex/binary view: typed hex or ASCII characters, clipboard copy, cut
 * and paste, deletes, and the editing context menu. Each path captures the current document and
 * _editingGeneration first. After every edit or await it checks that both are unchanged, and often
 * that the control is still attached, before touching shared state, so a switched document or
 * bumped generation abandons the stale work. Edits go through document.EditBytes or DeleteRange,
 * mostly via RunEdit, and AdvanceAfterEditAsync then moves the caret past the written bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.Avalonia.Services;
using PELRELOR.Common.IO;
using StringResources = PELRELOR.Avalonia.Properties.Strings;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Binary/Hex viewer and editor.
/// </summary>
public sealed partial class BinaryFileView : UserControl
{
    private async void HandleEditorText(object? sender, TextInputEventArgs args)
    {
        // Ignores input already consumed, empty text, or a document that cannot be edited or is
        // read-only.
        if (args.Handled || string.IsNullOrEmpty(args.Text) || _document is not { CanEdit: true, IsReadOnly: false })
            return;
        var document = _document;
        var generation = _editingGeneration;
        // Marked handled before the first await, because routing of the event continues once an
        // async void handler yields.
        args.Handled = true;
        try
        {
            // The target comes from the insertion caret, then the selection start, then the
            // selected byte, and finally the start of the visible page.
            var offset = _insertionOffset ?? SelectionStart ?? SelectedByteOffset ?? document.PageOffset;
            if (_asciiEditing)
            {
                // ASCII mode writes the whole typed text as one edit and advances past all of it.
                var bytes = BinaryClipboard.ParseAscii(args.Text);
                document.EditBytes(offset, bytes, _insertMode);
                if (!ReferenceEquals(_document, document) || generation != _editingGeneration) return;
                await AdvanceAfterEditAsync(offset, bytes.Length, _insertMode);
            }
            else
            {
                foreach (var c in args.Text)
                {
                    if (!ReferenceEquals(_document, document) || generation != _editingGeneration || !this.IsAttachedToVisualTree()) return;
                    // Maps one hex digit to its value, for example 'b' to 11. Any other character
                    // gives -1, which throws and is reported through the catch below.
                    var value = c is >= '0' and <= '9' ? c - '0' :
                               c is >= 'a' and <= 'f' ? c - 'a' + 10 :
                               c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
                    if (value < 0) throw new FormatException(StringResources.Hex_InvalidHexDigit);
                    // A second digit completes a byte only if it targets the same offset as the
                    // pending first digit. Pending 0xA followed by 3 writes 0xA3. If the caret
                    // moved in between, the old nibble is replaced instead.
                    if (_highNibble is { } high && _nibbleOffset == offset)
                    {
                        document.EditBytes(offset, [(byte)(high << 4 | value)], _insertMode);
                        if (!ReferenceEquals(_document, document) || generation != _editingGeneration) return;
                        _highNibble = null;
                        _nibbleOffset = null;
                        ToolTip.SetTip(_rows, null);
                        await AdvanceAfterEditAsync(offset, 1, _insertMode);
                        if (!ReferenceEquals(_document, document) || generation != _editingGeneration || !this.IsAttachedToVisualTree())
                            return;
                        // The offset is re-read after advancing, so multi-digit text such as
                        // "4142" writes 0x41 at the start offset and 0x42 at the next one.
                        offset = _insertionOffset ?? SelectionStart ?? offset;
                    }
                    else
                    {
                        // The first digit of a pair writes nothing yet; it is kept as a pending
                        // high nibble, and the tooltip shows it.
                        _highNibble = value;
                        _nibbleOffset = offset;
                        ToolTip.SetTip(_rows, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            StringResources.Hex_NibbleInputTip, value));
                    }
                }
            }
            args.Handled = true;
            if (ReferenceEquals(_document, document) && generation == _editingGeneration)
                document.ErrorText = string.Empty;
        }
        catch (Exception e)
        {
            // Errors, including an invalid hex digit, drop any pending nibble and show the
            // message, but only while the same document and generation are current.
            if (!ReferenceEquals(_document, document) || generation != _editingGeneration) return;
            _highNibble = null;
            _nibbleOffset = null;
            if (_rows != null)
            {
                ToolTip.SetTip(_rows, null);
            }
            document.ErrorText = e.Message;
        }
    }

    /// <summary>
    /// Moves the caret to the byte after an edit, clamped to the last byte. For example, with
    /// Length 10, offset 8 and count 4, it goes to min(9, 12) = 9. It then refreshes the editing
    /// status.
    /// </summary>
    private async Task AdvanceAfterEditAsync(long offset, int count, bool inserted)
    {
        var document = _document;
        if (document is null) return;
        var generation = _editingGeneration;
        var next = Math.Min(Math.Max(0L, document.Length - 1), offset + count);
        if (next >= 0) await MoveToAsync(next, false);
        if (!ReferenceEquals(_document, document) || generation != _editingGeneration || !this.IsAttachedToVisualTree()) return;
        // An insert that ends exactly at the file end has no following byte to select. For
        // example, inserting 2 bytes at offset 8 in a now 10-byte file puts an insertion caret at
        // offset 10 instead.
        if (inserted && offset + count == document.Length)
            SetEndInsertionCaret();
        RefreshEditingStatus();
        // When an insertion caret is active, the status shows its offset in place of whatever
        // position MoveToAsync reported.
        if (_insertionOffset is { } insertion && _statusBar != null)
            _statusBar.PositionText.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                StringResources.Hex_StatusPosition, insertion);
    }

    /// <summary>
    /// Places the caret one past the last byte and clears the selection, so typing and pasting pick
    /// _insertionOffset first and append at the end.
    /// </summary>
    private void SetEndInsertionCaret()
    {
        var document = _document;
        if (document is null) return;
        _insertionOffset = document.Length;
        _selectionAnchor = SelectionStart = SelectionEnd = null;
        RefreshEditingStatus();
        if (_statusBar != null)
            _statusBar.PositionText.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                StringResources.Hex_StatusPosition, document.Length);
    }

    /// <summary>
    /// Runs one document edit. It returns true only if the action completed while the same document
    /// and generation stayed current. Exceptions, including the read-only check, go to ErrorText
    /// and return false. On success it clears any insertion caret and pending nibble, then
    /// reselects a byte.
    /// </summary>
    private bool RunEdit(Action action)
    {
        var document = _document;
        if (document is null) return false;
        var generation = _editingGeneration;
        try
        {
            if (document.IsReadOnly) throw new InvalidOperationException(StringResources.Hex_IntelHexReadOnly);
            // The caret is taken before the action, because the edit can change the length and the
            // page.
            var caret = SelectedByteOffset ?? document.PageOffset;
            action();
            if (!ReferenceEquals(_document, document) || generation != _editingGeneration) return false;
            _insertionOffset = null;
            _highNibble = null;
            _nibbleOffset = null;
            if (document.Length > 0)
            {
                // Clamps the old caret to the last byte of the current page. With PageOffset 0, 16
                // page bytes and caret 20, the selection lands on 15.
                SelectEditorByte(Math.Min(caret, document.PageOffset + document.PageBytes.Length - 1), _asciiEditing, false);
            }
            else
            {
                _selectionAnchor = SelectionStart = SelectionEnd = null;
                RefreshEditingStatus();
            }
            document.ErrorText = string.Empty;
            _rows?.Focus();
            return true;
        }
        catch (Exception e)
        {
            document.ErrorText = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads the selected range, formats it for the clipboard with the given format and its start
    /// offset, and writes it.
    /// </summary>
    private async Task CopyAsync(string format, bool cut = false)
    {
        if (_document is not { } document || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        var generation = _editingGeneration;
        var (offset, count) = GetRange();
        var revision = document.Revision;
        var bytes = document.ReadRange(offset, count);
        await clipboard.SetTextAsync(BinaryClipboard.Format(bytes, format, offset));
        // A cut deletes only if nothing changed during the clipboard await: same document, not
        // busy, same revision, same generation, control still attached.
        if (!cut || !ReferenceEquals(_document, document) || document.IsBusy ||
            revision != document.Revision || generation != _editingGeneration || !this.IsAttachedToVisualTree()) return;
        // The range is read again and compared byte for byte. A mismatch throws, so the cut never
        // deletes bytes other than those copied.
        var current = document.ReadRange(offset, count);
        if (!current.AsSpan().SequenceEqual(bytes))
            throw new InvalidOperationException(StringResources.Hex_CutCanceledDataChanged);
        RunEdit(() => document.DeleteRange(offset, count));
    }

    /// <summary>
    /// Parses clipboard text as hex or ASCII and writes it at the caret. insertOverride, when
    /// given, replaces the current insert/overwrite mode for this paste.
    /// </summary>
    private async Task PasteAsync(bool ascii, bool? insertOverride = null)
    {
        if (_document is not { IsReadOnly: false, IsBusy: false } document ||
            TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        var generation = _editingGeneration;
        var offset = _insertionOffset ?? SelectionStart ?? SelectedByteOffset ?? document.PageOffset;
        var revision = document.Revision;
        var effectiveInsert = insertOverride ?? _insertMode;
        var text = await clipboard.TryGetTextAsync();
        // The target offset and revision are captured before awaiting the clipboard. The paste is
        // silently dropped if the document, revision, generation, busy state or caret changed in
        // the meantime.
        if (text is null || !ReferenceEquals(_document, document) || document.IsBusy ||
            revision != document.Revision || generation != _editingGeneration || !this.IsAttachedToVisualTree() ||
            offset != (_insertionOffset ?? SelectionStart ?? SelectedByteOffset ?? document.PageOffset)) return;
        // A parse failure throws here, outside RunEdit, and reaches the caller.
        var bytes = ascii ? BinaryClipboard.ParseAscii(text) : BinaryClipboard.ParseHex(text);
        // The caret advances only when RunEdit reports a completed edit.
        if (RunEdit(() => document.EditBytes(offset, bytes, effectiveInsert)))
            await AdvanceAfterEditAsync(offset, bytes.Length, effectiveInsert);
    }

    /// <summary>
    /// Deletes the current selection range through RunEdit, so errors and caret reset follow the
    /// common edit rules.
    /// </summary>
    private void DeleteSelection()
    {
        if (_document is not { } document) return;
        var (offset, count) = GetRange();
        RunEdit(() => document.DeleteRange(offset, count));
    }

    /// <summary>
    /// Builds a menu item bound to the document and generation current at build time. A click after
    /// either has changed is ignored, so a menu left over from an earlier document does nothing.
    /// </summary>
    private MenuItem Menu(string title, Func<Task> action, bool writable = false)
    {
        var owner = _document;
        var generation = _editingGeneration;
        var item = new MenuItem { Header = title };
        // Writable items are disabled while the document's IsReadOnly is true, through an inverted
        // binding.
        if (writable) item.Bind(InputElement.IsEnabledProperty, new global::Avalonia.Data.Binding("IsReadOnly")
        {
            Source = _document,
            Converter = new FuncValueConverter<bool, bool>(value => !value)
        });
        item.Click += async (_, _) =>
        {
            if (!ReferenceEquals(owner, _document) || generation != _editingGeneration || !this.IsAttachedToVisualTree()) return;
            // Exceptions from the action are shown in the owning document's ErrorText instead of
            // escaping the click handler.
            try { await action(); }
            catch (Exception e) { if (ReferenceEquals(owner, _document) && owner != null) owner.ErrorText = e.Message; }
        };
        return item;
    }

    private ContextMenu CreateEditingMenu(PagedBinaryFileVM document)
    {
        var copy = new MenuItem { Header = StringResources.Hex_MenuCopyAs };

        // Each label is passed unchanged to CopyAsync as the format name. Only "Formatted" gets a
        // localized header.
        foreach (var item in new[] { "HEX", "ASCII", "C#", "C", "Formatted" })
        {
            var captured = item;
            copy.Items.Add(Menu(item == "Formatted" ? StringResources.Hex_CopyFormatHexDump : item, () => CopyAsync(captured)));
        }
        // Undo, redo, cut, paste, delete and the selection transforms are created writable. Copy,
        // find, select-all and bookmark items stay enabled on read-only documents.
        var menu = new ContextMenu
        {
            Items =
            {
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuUndo,
                    CommandKeys.Text(Key.Z)), () => UndoEditCommandAsync(), true),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuRedo,
                    CommandKeys.Text(CommandKeys.RedoGesture)), () => RedoEditCommandAsync(), true),
                new Separator(),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuCopy,
                    CommandKeys.Text(Key.C)), () => CopyEditCommandAsync()),
                copy,
                Menu(StringResources.Hex_MenuFindSelectionAll, FindSelectionAllAsync),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuCut,
                    CommandKeys.Text(Key.X)), () => CutEditCommandAsync(), true),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuPasteHex,
                    CommandKeys.Text(Key.V)), () => PasteEditCommandAsync(), true),
                Menu(StringResources.Hex_MenuPasteAscii, () => PasteAsciiEditCommandAsync(), true),
                Menu(StringResources.Hex_MenuPasteOverwrite, () => PasteOverwriteEditCommandAsync(), true),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuDelete,
                    CommandKeys.DeleteSelectionKey), () => DeleteEditCommandAsync(), true),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuSelectAll,
                    CommandKeys.Text(Key.A)), () => SelectAllEditingAsync()),
                new Separator(),
                Menu(StringResources.Hex_MenuFillSelection00, () => FillSelectionCommandAsync(0), true),
                Menu(StringResources.Hex_MenuFillSelectionFF, () => FillSelectionCommandAsync(0xff), true),
                Menu(StringResources.Hex_MenuReverseSelection, () => ReverseSelectionCommandAsync(), true),
                Menu(StringResources.Hex_MenuInvertSelectionBits, () => InvertSelectionCommandAsync(), true),
                new Separator(),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuFindReplace,
                    CommandKeys.Text(Key.F)), () => FindReplaceCommandAsync()),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuToggleBookmark,
                    CommandKeys.Text(Key.B)), () => ToggleBookmarkCommandAsync()),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuNextBookmark,
                    CommandKeys.KeyText(Key.F2)), () => SelectNextBookmarkCommandAsync()),
                Menu(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.Hex_MenuPreviousBookmark,
                    CommandKeys.KeyText(Key.F2, KeyModifiers.Shift)), () => SelectPreviousBookmarkCommandAsync()),
                Menu(StringResources.Hex_MenuClearBookmarks, ClearBookmarksCommandAsync)
            }
        };
        return menu;
    }
}
