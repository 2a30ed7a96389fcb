/*
 * Builds the binary editor's named commands, its editing toolbar, the search flyout's focus
 * handling and the bulk-search controls, all for one PagedBinaryFileVM. Each handler keeps the
 * document it was built for and compares it with the current _document before acting, so controls
 * left over from a replaced document do nothing. Edits get the current selection from GetRange and
 * run inside ExecuteEdit or RunEdit. Searches go through FindAsync or RunBulkSearchActionAsync.
 * The counters _editingGeneration, _bulkSearchGeneration and a local open counter let late async
 * continuations notice that the state moved on, and then they stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Common.IO;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl
{
    /// <summary>
    /// Registers each command on the panel through AddDocumentAction, and every command returns a
    /// Task. Synchronous commands return Task.CompletedTask, so all of them share one asynchronous
    /// signature.
    /// </summary>
    private void AddDocumentActions(
        WrapPanel actions,
        PagedBinaryFileVM document,
        IEnumerable<string> copyFormats)
    {
        // _asciiEditing is read when the command runs, not when it is registered, so copying
        // follows whichever pane is being edited at that moment.
        actions.AddDocumentAction("BinaryCopyPrimary", Strings.UI_Copy,
            () => CopyAsync(_asciiEditing ? "ASCII" : "HEX", false));
        actions.AddDocumentAction("BinaryCopyBinary", Strings.Hex_CopyRawData,
            () => CopyAsync(_asciiEditing ? "ASCII" : "HEX", true));
        actions.AddDocumentAction("BinaryPastePrimary", Strings.UI_Paste,
            () => PasteAsync(false));
        actions.AddDocumentAction("BinaryPasteInsert", Strings.Hex_PasteInsert,
            () => PasteAsync(true));
        actions.AddDocumentAction("BinaryPasteText", Strings.TXT_PasteFill,
            () => PasteAsync(_asciiEditing, false));
        actions.AddDocumentAction("BinaryDelete", Strings.TXT_Delete, () =>
        {
            DeleteSelection();
            return Task.CompletedTask;
        });
        actions.AddDocumentAction("SelectAll", Strings.Hex_SelectAll, () =>
        {
            // An empty document is skipped because Length - 1 would give the range (0, -1). For a
            // 4096-byte file the range is 0 to 4095, an inclusive end. The anchor is reset to 0 so
            // that it matches the start of the new range.
            if (document.Length > 0)
            {
                _selectionAnchor = 0;
                SetRange(0, document.Length - 1);
            }

            return Task.CompletedTask;
        });
        // Each fill, reverse and invert command calls GetRange inside the ExecuteEdit callback, so
        // it acts on the selection that exists when the edit runs.
        actions.AddDocumentAction("FillZero", Strings.Hex_FillZero,
            () => ExecuteEdit(() =>
            {
                var (offset, length) = GetRange();
                document.FillRange(offset, length, 0);
            }));
        actions.AddDocumentAction("FillFF", Strings.Hex_FillFF,
            () => ExecuteEdit(() =>
            {
                var (offset, length) = GetRange();
                document.FillRange(offset, length, 255);
            }));
        actions.AddDocumentAction("Reverse", Strings.Hex_Reverse,
            () => ExecuteEdit(() =>
            {
                var (offset, length) = GetRange();
                document.ReverseRange(offset, length);
            }));
        actions.AddDocumentAction("Invert", Strings.Hex_Invert,
            () => ExecuteEdit(() =>
            {
                var (offset, length) = GetRange();
                document.InvertRange(offset, length);
            }));
        actions.AddDocumentAction("Find", Strings.Hex_Find, () =>
        {
            _searchFlyout?.ShowAt(this);
            return Task.CompletedTask;
        });
        actions.AddDocumentAction("BinaryToggleBookmark", Strings.Hex_ToggleBookmark, () =>
        {
            ToggleBookmark();
            return Task.CompletedTask;
        });
        actions.AddDocumentAction("BinaryPreviousBookmark", Strings.Hex_PreviousBookmark,
            () => MoveBookmarkAsync(false));
        actions.AddDocumentAction("BinaryNextBookmark", Strings.Hex_NextBookmark,
            () => MoveBookmarkAsync(true));
        actions.AddDocumentAction("BinaryClearBookmarks", Strings.Hex_ClearBookmarks, () =>
        {
            _bookmarks.Clear();
            RefreshBookmarks();
            return Task.CompletedTask;
        });

        // Each extra format becomes its own command, named "BinaryCopy" plus the format and titled
        // with the format itself. For example, a format "Base64" gives the command
        // "BinaryCopyBase64", which copies with raw set to false.
        foreach (var format in copyFormats)
        {
            var captured = format;
            actions.AddDocumentAction("BinaryCopy" + captured, captured,
                () => CopyAsync(captured, false));
        }
    }

    /// <summary>
    /// Builds the toolbar row that holds find, stop, undo and redo, insert mode, line width, byte
    /// fill, column toggles and panel toggles. Its local AddAction gives asynchronous buttons
    /// shared guarding and error handling.
    /// </summary>
    private WrapPanel CreateEditActions(
        PagedBinaryFileVM document,
        BinaryDataPane pane,
        IEnumerable<(string Title, Control Target)> panels)
    {
        var actions = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };

        Button AddAction(string name, string title, Func<Task> action)
        {
            var button = new Button
            {
                Name = name,
                Content = title,
                Margin = new Thickness(0, 0, 6, 0)
            };
            button.Click += async (_, _) =>
            {
                // A click that arrives after the document was replaced, or after the view left the
                // visual tree, is ignored.
                if (document != _document || !this.IsAttachedToVisualTree())
                {
                    return;
                }

                // A cancellation, such as one raised by the Stop button, ends silently. Any other
                // failure is shown through ErrorText, but only if the document is still the
                // current one.
                try
                {
                    await action();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (document == _document)
                    {
                        document.ErrorText = ex.Message;
                    }
                }
            };
            actions.Children.Add(button);
            return button;
        }

        AddAction("BinaryFindNext", Strings.TXT_FindNext, () => FindAsync(false));
        AddAction("BinaryFindPrevious", Strings.TXT_FindPrevious, () => FindAsync(true));
        AddAction("BinaryFindStop", Strings.TXT_Stop, () =>
        {
            // Stop only signals the token source held in _searchCancellation. When that field is
            // null, the click has no effect.
            _searchCancellation?.Cancel();
            return Task.CompletedTask;
        });

        var undo = new Button { Content = Strings.UI_Undo, Margin = new Thickness(0, 0, 6, 0) };
        // Undo and redo check only whether the document is current, not whether the view is
        // attached, and they run through RunEdit.
        undo.Click += (_, _) =>
        {
            if (document == _document)
            {
                RunEdit(document.Undo);
            }
        };
        actions.Children.Add(undo);

        var redo = new Button { Content = Strings.UI_Redo, Margin = new Thickness(0, 0, 6, 0) };
        redo.Click += (_, _) =>
        {
            if (document == _document)
            {
                RunEdit(document.Redo);
            }
        };
        actions.Children.Add(redo);

        var insert = new CheckBox
        {
            Content = Strings.UI_InsertMode,
            Margin = new Thickness(4)
        };
        insert.IsCheckedChanged += (_, _) =>
        {
            if (document != _document)
            {
                return;
            }

            _insertMode = insert.IsChecked == true;
            // Leaving insert mode clears _insertionOffset, so an old insertion point is not reused
            // when the mode is switched on again.
            if (!_insertMode)
            {
                _insertionOffset = null;
            }

            RefreshEditingStatus();
        };
        actions.Children.Add(insert);

        var lineSize = new ComboBox();
        // The choices come from TextFileView.InsertableByteLimits, so this list matches the one
        // the text view uses.
        foreach (var limit in TextFileView.InsertableByteLimits)
        {
            lineSize.Items.Add(limit);
        }

        lineSize.SelectionChanged += (_, _) =>
        {
            // The "is int" pattern skips a null selection. The inequality check avoids setting
            // BytesPerLine again when the value has not changed.
            if (_document == document &&
                lineSize.SelectedItem is int bytesPerLine &&
                document.BytesPerLine != bytesPerLine)
            {
                document.BytesPerLine = bytesPerLine;
            }
        };
        actions.Children.Add(lineSize);

        var fill = new TextBox
        {
            Width = 72,
            Text = "00",
            Margin = new Thickness(5, 0, 6, 0)
        };
        actions.Children.Add(fill);
        var fillButton = new Button { Content = Strings.Hex_Fill, Margin = new Thickness(0, 0, 6, 0) };
        fillButton.Click += (_, _) =>
        {
            if (document != _document)
            {
                return;
            }

            // Parsing happens inside the RunEdit callback, so a bad fill value fails the same way
            // as any other edit. Any text whose parsed result is not exactly one byte throws, and
            // no bytes are written.
            RunEdit(() =>
            {
                var value = BinaryClipboard.ParseHex(fill.Text ?? "");
                if (value.Length != 1)
                {
                    throw new ArgumentException(Strings.Hex_FillValueOneByte);
                }

                var (offset, length) = GetRange();
                document.FillRange(offset, length, value[0]);
            });
        };
        actions.Children.Add(fillButton);

        // The initial check states copy the current fields at build time. Index 0 controls
        // offsets, 1 controls hex and 2 controls ASCII, and the handler below depends on this
        // order.
        var columns = new (string Title, bool IsChecked)[]
        {
            (Strings.Hex_ShowOffsets, _showOffsets),
            ("HEX", _showHex),
            ("ASCII", _showAscii)
        };
        for (var i = 0; i < columns.Length; i++)
        {
            // A C# for-loop variable is shared across all iterations, so each handler needs its
            // own copy of the index. Without it, every toggle would see i == 3 and would change
            // _showAscii.
            var column = i;
            var toggle = new CheckBox
            {
                Content = columns[i].Title,
                IsChecked = columns[i].IsChecked,
                Margin = new Thickness(4)
            };
            toggle.IsCheckedChanged += (_, _) =>
            {
                if (document != _document)
                {
                    return;
                }

                if (column == 0)
                {
                    _showOffsets = toggle.IsChecked == true;
                }
                else if (column == 1)
                {
                    _showHex = toggle.IsChecked == true;
                }
                else
                {
                    _showAscii = toggle.IsChecked == true;
                }

                // Rows that already exist are updated in place by finding every Grid named
                // BinaryPageRow. The pane is then told the new flags along with _rowMetrics.
                foreach (var row in _rows.GetVisualDescendants()
                    .OfType<Grid>()
                    .Where(grid => grid.Name == "BinaryPageRow"))
                {
                    ApplyColumnVisibility(row);
                }

                pane.UpdateVisibility(_showOffsets, _showHex, _showAscii, _rowMetrics);
            };
            actions.Children.Add(toggle);
        }

        foreach (var panel in panels)
        {
            var target = panel.Target;
            var toggle = new CheckBox
            {
                Content = panel.Title,
                IsChecked = true,
                Margin = new Thickness(4)
            };
            toggle.IsCheckedChanged += (_, _) =>
            {
                // A panel whose target is this view hides or shows only the status bar, since
                // hiding the view itself would remove the whole editor. These toggles do not check
                // the document.
                if (target == this)
                {
                    if (_statusBar is not null)
                    {
                        _statusBar.IsVisible = toggle.IsChecked == true;
                    }
                }
                else
                {
                    target.IsVisible = toggle.IsChecked == true;
                }
            };
            actions.Children.Add(toggle);
        }

        return actions;
    }

    /// <summary>
    /// Focuses and selects the search text when the flyout opens. Focus returns to the rows only
    /// when Escape closed the flyout. The local counters let each posted callback check that it
    /// still belongs to the latest opening, the same editing generation and the same flyout.
    /// </summary>
    private void AttachSearchFlyout(PagedBinaryFileVM document, Flyout flyout, TextBox input)
    {
        var returnFocusOnClose = false;
        long openedGeneration = 0;
        long openedOperation = 0;

        bool IsCurrent()
        {
            return _document == document &&
                _searchFlyout == flyout &&
                this.IsAttachedToVisualTree();
        }

        flyout.Opened += (_, _) =>
        {
            returnFocusOnClose = false;
            // Suppose the flyout opens twice quickly, posting operations 1 and 2. The first
            // callback then sees 1 != openedOperation (2) and returns, so only the latest opening
            // moves focus.
            var generation = openedGeneration = _editingGeneration;
            var operation = ++openedOperation;
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsCurrent() ||
                    generation != _editingGeneration ||
                    operation != openedOperation ||
                    !flyout.IsOpen ||
                    !input.IsAttachedToVisualTree())
                {
                    return;
                }

                // The focus call is posted at Input priority, so it runs after the current open
                // event finishes. The text is selected only if focus was actually taken.
                if (input.Focus(NavigationMethod.Tab))
                {
                    input.SelectAll();
                }
            }, DispatcherPriority.Input);
        };
        input.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape ||
                !IsCurrent() ||
                openedGeneration != _editingGeneration ||
                !flyout.IsOpen)
            {
                return;
            }

            // Only a close caused by Escape sets this flag. A flyout dismissed any other way
            // leaves focus where it is.
            returnFocusOnClose = true;
            args.Handled = true;
            flyout.Hide();
        };
        flyout.Closed += (_, _) =>
        {
            if (!returnFocusOnClose)
            {
                return;
            }

            returnFocusOnClose = false;
            // The values are captured before posting. If the flyout reopens in between,
            // openedOperation moves on or IsOpen becomes true, and the return of focus is skipped.
            var generation = openedGeneration;
            var operation = openedOperation;
            Dispatcher.UIThread.Post(() =>
            {
                if (IsCurrent() &&
                    generation == _editingGeneration &&
                    operation == openedOperation &&
                    !flyout.IsOpen)
                {
                    _rows?.Focus(NavigationMethod.Tab);
                }
            }, DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// Builds the Find All, Replace All, paging and Clear controls for bulk results. It also lets a
    /// selection in the results list move the editor to that match.
    /// </summary>
    private WrapPanel CreateBulkSearchActions(PagedBinaryFileVM document, ListBox results)
    {
        var actions = new WrapPanel
        {
            Orientation = Orientation.Horizontal
        };

        Button CreateBulkButton(
            string name,
            string title,
            Func<CancellationToken, Task> action,
            bool writable = false)
        {
            var button = new Button
            {
                Name = name,
                Content = title,
                Margin = new Thickness(0, 0, 6, 0)
            };
            // The binding uses a property path against the button's data context. Writing actions
            // are enabled by CanEdit and the others by CanNavigate.
            button.Bind(IsEnabledProperty, new Binding(writable ? nameof(PagedBinaryFileVM.CanEdit) : nameof(PagedBinaryFileVM.CanNavigate)));
            button.Click += async (_, _) => await RunBulkSearchActionAsync(document, action);
            actions.Children.Add(button);
            return button;
        }

        async void MoveNearestSearchMatch(long target)
        {
            if (_document != document ||
                !this.IsAttachedToVisualTree() ||
                !document.CanNavigate)
            {
                return;
            }

            var generation = _bulkSearchGeneration;
            try
            {
                var offset = await document.FindNearestSearchMatchAsync(target);
                if (offset < 0 ||
                    _document != document ||
                    generation != _bulkSearchGeneration ||
                    !this.IsAttachedToVisualTree())
                {
                    return;
                }

                await MoveToAsync(offset, false);
                if (_document == document &&
                    generation == _bulkSearchGeneration)
                {
                    SetRange(offset, offset + document.SearchPatternLength - 1);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (_document == document &&
                    generation == _bulkSearchGeneration)
                {
                    document.ErrorText = ex.Message;
                }
            }
        }

        CreateBulkButton(
            "BinaryFindAllResults",
            Strings.Hex_FindAll,
            token => FindAllFromEditorAsync(document, token));
        CreateBulkButton(
            "BinaryFindReplaceAll",
            Strings.Hex_ReplaceAll,
            token => ReplaceAllAsync(document, token),
            true);

        results.SelectionChanged += async (_, _) =>
        {
            if (!document.CanNavigate ||
                _document != document ||
                !this.IsAttachedToVisualTree())
            {
                return;
            }

            // The selected item must still be in document.SearchMatches, so an item from an older
            // result list does not move the editor.
            if (results.SelectedItem is not BinarySearchMatch match ||
                !document.SearchMatches.Any(candidate => candidate == match))
            {
                return;
            }

            // The generation is taken before awaiting. If a bulk search restarts or is cleared
            // during MoveToAsync, the selection is not applied afterwards.
            var generation = _bulkSearchGeneration;
            try
            {
                await MoveToAsync(match.Offset, false);
                if (_document == document &&
                    generation == _bulkSearchGeneration &&
                    this.IsAttachedToVisualTree())
                {
                    // The end of the range is inclusive. A match at offset 256 with length 4
                    // selects 256 to 259.
                    SetRange(match.Offset, match.Offset + match.Length - 1);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (_document == document &&
                    generation == _bulkSearchGeneration)
                {
                    document.ErrorText = ex.Message;
                }
            }
        };

        var previous = new Button { Content = Strings.TXT_PreviousPage, Margin = new Thickness(0, 0, 6, 0) };
        // The page buttons also run through RunBulkSearchActionAsync, but they have no IsEnabled
        // binding.
        previous.Click += async (_, _) => await RunBulkSearchActionAsync(
            document,
            token => document.PreviousSearchResultPageAsync(token));
        actions.Children.Add(previous);

        var next = new Button { Content = Strings.TXT_NextPage, Margin = new Thickness(0, 0, 6, 0) };
        next.Click += async (_, _) => await RunBulkSearchActionAsync(
            document,
            token => document.NextSearchResultPageAsync(token));
        actions.Children.Add(next);

        var clear = new Button { Content = Strings.TXT_Clear };
        // Clearing is synchronous and goes through ClearBulkSearchHighlights.
        clear.Click += (_, _) => ClearBulkSearchHighlights();
        actions.Children.Add(clear);

        return actions;
    }
}
