/*
 * Keeps a text editor and the bound sender's Common.Data in two-way sync. Edits flow from
 * EditorTextChanged into the model, and model changes flow back through CommonChanged and
 * UpdateEditorFromCommon. The _synchronizingData flag stops each direction from re-triggering the
 * other, and a mismatch found mid-sync is retried later through one posted dispatcher callback.
 * _editorRevision is bumped on every edit or reload, so queued hex formatting runs only against
 * the exact text it was queued for. The rest wires hex input filtering, Enter-to-send, annotation
 * commands, icon loading and release, title sizing, popup bounds, the font picker and the typing
 * smoke layer.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Document;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Media;
using PELRELOR.Avalonia.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class NativeDataSenderView
{
    /// <summary>
    /// Smoke is cleared and disabled, and the PropertyChanged handler is removed so model changes
    /// stop reaching the editor; bumping _editorRevision makes any posted hex format drop out at
    /// its revision check.
    /// </summary>
    private void UnbindSender()
    {
        ClearSenderSmoke();
        if (_sender is not null)
            _sender.Common.PropertyChanged -= CommonChanged;
        _sender = null;
        UpdateSenderSmokeEnabled();
        _editorRevision++;
    }

    private void CommonChanged(object? sender, PropertyChangedEventArgs change)
    {
        // A null or empty property name signals that every property may have changed, so it is
        // handled like a change to the named property.
        if (change.PropertyName is nameof(LocalDataSenderVM.Common.SmokeEffect) or null or "")
            UpdateSenderSmokeEnabled();
        // Mid-sync the editor is not rewritten directly; a differing Data value only posts a
        // retry, which runs once the current update has unwound.
        if (_synchronizingData)
        {
            if (change.PropertyName is nameof(LocalDataSenderVM.Common.Data) or null or "" &&
                !string.Equals(_sender?.Common.Data ?? string.Empty, _editor.Text, StringComparison.Ordinal))
                QueueDataSynchronization();
            return;
        }

        if (change.PropertyName is nameof(LocalDataSenderVM.Common.Data) or null or "")
            UpdateEditorFromCommon();
        // A case toggle reformats the caret's line as its own undo step and, through
        // FormatCurrentHexLine, without typing smoke.
        if (change.PropertyName == nameof(LocalDataSenderVM.Common.IsUppercase) && _sender?.Common.HexMode == true)
            QueueHexFormatting(continueUndoGroup: false);
    }

    private void UpdateEditorFromCommon()
    {
        // Bumped first so hex formatting queued against the old text is discarded.
        _editorRevision++;
        if (_synchronizingData)
        {
            QueueDataSynchronization();
            return;
        }

        var owner = _sender;
        if (owner is null)
            return;
        var text = owner.Common.Data ?? string.Empty;
        if (string.Equals(text, _editor.Text, StringComparison.Ordinal))
            return;
        // The caret is restored after the whole text is replaced, clamped to the new length:
        // offset 10 with new text of length 4 gives caret 4.
        var offset = _editor.CaretOffset;
        _synchronizingData = true;
        try
        {
            var document = _editor.Document;
            document.Text = text;
            // Setting document.Text raises handlers that may rebind the sender, swap the document
            // or change Data; the undo history is cleared and the caret restored only if none of
            // that happened, so undo cannot step back to text the model no longer holds.
            if (ReferenceEquals(owner, _sender) && ReferenceEquals(document, _editor.Document) &&
                string.Equals(owner.Common.Data ?? string.Empty, text, StringComparison.Ordinal) &&
                string.Equals(_editor.Text, text, StringComparison.Ordinal))
            {
                document.UndoStack.ClearAll();
                _editor.CaretOffset = Math.Min(offset, document.TextLength);
            }
        }
        finally
        {
            _synchronizingData = false;
        }
        // Checked after the flag is released: if the model changed during the replace, another
        // pass is scheduled.
        if (_sender is { } latest &&
            !string.Equals(latest.Common.Data ?? string.Empty, _editor.Text, StringComparison.Ordinal))
            QueueDataSynchronization();
    }

    private void QueueDataSynchronization()
    {
        // Coalesces requests, so at most one callback is pending at a time.
        if (_dataSynchronizationQueued || _detached || _sender is null) return;
        _dataSynchronizationQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Reset before the reload so that it can queue a further pass if needed.
            _dataSynchronizationQueued = false;
            if (!_detached && _sender is not null)
                UpdateEditorFromCommon();
        }, DispatcherPriority.Input);
    }

    private void EditorTextChanged(object? sender, EventArgs args)
    {
        _editorRevision++;
        // Ignores text changes made by this class while syncing, and any change when no sender is
        // bound.
        if (_synchronizingData || _sender is not { } owner) return;
        _synchronizingData = true;
        // The flag is held during the assignment so the resulting CommonChanged notification does
        // not write back into the editor.
        try { owner.Common.Data = _editor.Text ?? string.Empty; }
        finally { _synchronizingData = false; }
        // The setter may have rebound the sender; the editor then belongs to a different owner.
        if (!ReferenceEquals(owner, _sender))
            return;
        // If the model stored a value other than the editor text, the editor is overwritten with
        // the model's value.
        if (!string.Equals(owner.Common.Data, _editor.Text, StringComparison.Ordinal))
        {
            UpdateEditorFromCommon();
            return;
        }
        // AcceptChanges is false while an undo or redo is being applied, so such changes are not
        // reformatted.
        if (_editor.Document.UndoStack.AcceptChanges)
            QueueHexFormatting();
        QueueTypingSmoke(owner);
    }

    /// <summary>
    /// An async void event handler: send failures are caught and shown on the owner's ErrorText
    /// only if that owner is still bound.
    /// </summary>
    private async void EditorKeyDown(object? sender, KeyEventArgs args)
    {
        // Keys aimed at the search panel or a TextBox inside the editor are left alone.
        if (!_editor.TextArea.IsFocused || IsAuxiliaryEditorInput(args)) return;
        var owner = _sender;
        if (owner is null) return;
        try
        {
            // Plain Space is swallowed in hex mode; grouping spaces come from the formatter.
            if (args.Key == Key.Space && args.KeyModifiers == KeyModifiers.None && owner.Common.HexMode)
            {
                args.Handled = true;
                return;
            }
            if (args.Key != Key.Enter) return;
            // Exactly Shift or Control inserts CRLF over the selection and puts the caret after
            // it; other modifier combinations fall through to the next check and are left
            // unhandled.
            if (args.KeyModifiers is KeyModifiers.Shift or KeyModifiers.Control)
            {
                args.Handled = true;
                var start = _editor.SelectionStart;
                _editor.Document.Replace(start, _editor.SelectionLength, "\r\n");
                _editor.Select(start + "\r\n".Length, 0);
                return;
            }
            if (args.KeyModifiers != KeyModifiers.None) return;

            // Plain Enter inserts nothing; it sends the caret's line without its line terminator.
            args.Handled = true;
            var line = _editor.Document.GetLineByOffset(_editor.CaretOffset);
            var content = _editor.Document.GetText(line.Offset, line.Length);
            await owner.SendTextAsync(content);
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(owner, _sender))
                owner.ErrorText = exception.Message;
        }
    }

    private void EditorTextInput(object? sender, TextInputEventArgs args)
    {
        if (!_editor.TextArea.IsFocused || IsAuxiliaryEditorInput(args)) return;
        // Blocks the whole input if any character is not a hex digit, so "a1g" inserts nothing.
        if (_sender?.Common.HexMode == true && !string.IsNullOrEmpty(args.Text) &&
            args.Text.Any(character => !IsHexDigit(character)))
        {
            args.Handled = true;
        }
    }

    private void QueueHexFormatting(bool continueUndoGroup = true)
    {
        if (_sender?.Common.HexMode != true || _detached) return;
        // The revision and owner are captured now; the posted callback runs after the current edit
        // finishes and is dropped if anything bumped the revision, rebound the sender or left hex
        // mode, so only the latest edit is formatted.
        var revision = _editorRevision;
        var owner = _sender;
        Dispatcher.UIThread.Post(() =>
        {
            if (_detached || revision != _editorRevision || !ReferenceEquals(owner, _sender) ||
                !owner.Common.HexMode)
            {
                return;
            }
            FormatCurrentHexLine(owner, continueUndoGroup);
        }, DispatcherPriority.Input);
    }

    private void FormatCurrentHexLine(LocalDataSenderVM owner, bool continueUndoGroup)
    {
        var before = owner.Common.Data;
        var caret = _editor.CaretOffset;
        var line = _editor.Document.GetLineByOffset(caret);
        var lineStart = line.Offset;
        var rawLine = _editor.Document.GetText(line.Offset, line.Length);
        // Lines holding anything but spaces and hex digits are left untouched.
        if (rawLine.Any(character => character != ' ' && !IsHexDigit(character))) return;
        var formatted = FormatHexLine(rawLine, owner.Common.IsUppercase);
        if (string.Equals(rawLine, formatted, StringComparison.Ordinal)) return;

        // The caret's new column is the formatted length of the text before it: raw "abcd|ef"
        // gives prefix "abcd", formatted as "ab cd", so the caret lands at column 5.
        var previousLength = FormatHexLine(
            rawLine[..Math.Clamp(caret - line.Offset, 0, rawLine.Length)],
            owner.Common.IsUppercase).Length;
        // Each inserted space is recorded as a one-character insertion at its position in the new
        // text, shifted by earlier insertions, so anchors on the line move correctly. For "abcdef"
        // at offset 0, entries fall at 2 and then 4+1=5, matching "ab cd ef".
        var offsetMap = new OffsetChangeMap();
        var per = 0;
        var inserted = 0;
        for (var index = 0; index < rawLine.Length; index++)
        {
            if (rawLine[index] == ' ')
            {
                per = 0;
                continue;
            }
            if (per > 0 && per % 2 == 0)
                offsetMap.Add(new OffsetChangeMapEntry(line.Offset + index + inserted++, 0, 1));
            per++;
        }
        // The flag stops the Replace's TextChanged from pushing to the model; the push is done
        // explicitly further down.
        _synchronizingData = true;
        // Formatting after typing joins the typing's undo group so one undo reverts both; a case
        // toggle opens a new group.
        if (continueUndoGroup)
            _editor.Document.UndoStack.StartContinuedUndoGroup(null);
        else
            _editor.Document.UndoStack.StartUndoGroup();
        try
        {
            using (_editor.Document.RunUpdate())
                _editor.Document.Replace(line.Offset, line.Length, formatted, offsetMap);
            // The caret is placed only if the model is unchanged and the formatted text really
            // sits at lineStart.
            if (ReferenceEquals(owner, _sender) &&
                string.Equals(owner.Common.Data, before, StringComparison.Ordinal) &&
                lineStart <= _editor.Document.TextLength - formatted.Length &&
                string.Equals(_editor.Document.GetText(lineStart, formatted.Length), formatted, StringComparison.Ordinal))
            {
                _editor.Select(lineStart + Math.Min(previousLength, formatted.Length), 0);
            }
        }
        finally
        {
            // Runs even if Replace throws, so the undo group is closed and the flag released.
            _editor.Document.UndoStack.EndUndoGroup();
            _synchronizingData = false;
        }
        if (!ReferenceEquals(owner, _sender))
            return;
        // If Data changed during the replace, the editor is reloaded from the model instead of
        // pushing the formatted text.
        if (!string.Equals(owner.Common.Data, before, StringComparison.Ordinal))
            UpdateEditorFromCommon();
        else
        {
            // Otherwise the change handler is replayed to push the formatted text to the model,
            // with smoke suppressed for a case-toggle reformat and the previous suppression
            // restored afterward. The reformat it queues finds nothing left to change.
            var wasSuppressed = _suppressTypingSmoke;
            _suppressTypingSmoke |= !continueUndoGroup;
            try { EditorTextChanged(_editor, EventArgs.Empty); }
            finally { _suppressTypingSmoke = wasSuppressed; }
        }
    }

    /// <summary>
    /// Within each run of non-space characters, a space goes before the 3rd, 5th and later
    /// characters, and existing spaces restart the count: "abcde" becomes "ab cd e", and "abc def"
    /// becomes "ab c de f".
    /// </summary>
    private static string FormatHexLine(string text, bool uppercase)
    {
        var result = new System.Text.StringBuilder(text.Length + text.Length / 2);
        var per = 0;
        foreach (var character in text)
        {
            if (character == ' ')
            {
                result.Append(character);
                per = 0;
                continue;
            }
            if (per > 0 && per % 2 == 0)
                result.Append(' ');
            result.Append(uppercase ? char.ToUpperInvariant(character) : char.ToLowerInvariant(character));
            per++;
        }
        return result.ToString();
    }

    /// <summary>
    /// Accepts ASCII hex digits only.
    /// </summary>
    private static bool IsHexDigit(char character) => character is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';

    /// <summary>
    /// True when the input's source, or any visual ancestor of it, is the search panel or a
    /// TextBox.
    /// </summary>
    private static bool IsAuxiliaryEditorInput(RoutedEventArgs args) =>
        args.Source is Visual source && (source is PelrelorEditorSearchPanel or TextBox ||
                                          source.GetVisualAncestors().Any(ancestor => ancestor is PelrelorEditorSearchPanel or TextBox));

    private void OpenSearchClick(object? sender, RoutedEventArgs args)
    {
        // Errors go to the bound sender's ErrorText and are dropped when no sender is bound.
        try { _editor.OpenSearch(); }
        catch (Exception exception) { if (_sender is { } owner) owner.ErrorText = exception.Message; }
    }

    /// <summary>
    /// Each command forwards a kind and action string to the editor's Annotate.
    /// </summary>
    private void ToggleBookmarkClick(object? sender, RoutedEventArgs args) => Annotate("bookmark", "toggle");
    private void NextBookmarkClick(object? sender, RoutedEventArgs args) => Annotate("bookmark", "next");
    private void PreviousBookmarkClick(object? sender, RoutedEventArgs args) => Annotate("bookmark", "previous");
    private void ClearBookmarksClick(object? sender, RoutedEventArgs args) => Annotate("bookmark", "clear");
    private void AddMarkerClick(object? sender, RoutedEventArgs args) => Annotate("input_marker", "add");
    private void NextMarkerClick(object? sender, RoutedEventArgs args) => Annotate("input_marker", "next");
    private void PreviousMarkerClick(object? sender, RoutedEventArgs args) => Annotate("input_marker", "previous");
    private void ClearMarkersClick(object? sender, RoutedEventArgs args) => Annotate("input_marker", "clear");

    private void Annotate(string kind, string action)
    {
        try
        {
            if (kind == "input_marker" && action == "add")
            {
                // Adding an input marker needs a non-empty selection, whose range is passed along;
                // the other commands pass no range.
                if (_editor.SelectionLength == 0)
                {
                    if (_sender is { } owner) owner.ErrorText = Strings.Sender_SelectRangeForInputMarker;
                    return;
                }
                _editor.Annotate(kind, action, _editor.SelectionStart, _editor.SelectionLength);
            }
            else
            {
                _editor.Annotate(kind, action);
            }
            // The options flyout closes only after a successful command; on an exception it stays
            // open.
            this.FindControl<Button>("SenderBookmarkOptions").Flyout?.Hide();
            _editor.Focus();
        }
        catch (Exception exception) { if (_sender is { } owner) owner.ErrorText = exception.Message; }
    }

    private void LoadIcons()
    {
        // Does nothing when icons are already loaded; a failed load leaves the list empty, so the
        // next call retries.
        if (_iconSources.Count != 0)
            return;
        var iconProvider = new WpfCompatibleIconImageProvider();
        try
        {
            var hosts = new (string Host, string Asset)[]
            {
                ("SenderHelpIconHost", "Help16.png"),
                ("SenderIntegrityIconHost", "crc16.png"),
                ("SenderOptionsIconHost", "wrench16.png"),
                ("SenderInformationIconHost", "InformationClear16.png"),
                ("SenderFontIconHost", "font16.png"),
                ("SenderSearchIconHost", "search16.png"),
                ("SenderBookmarkIconHost", "Bookmark16.png"),
                ("SenderDisplayIconHost", "display16.png"),
                ("SenderScriptIconHost", "script16.png")
            };
            foreach (var binding in hosts)
            {
                var host = this.FindControl<ContentControl>(binding.Host);
                using var stream = AssetLoader.Open(
                    new Uri($"avares://PELRELOR.Avalonia/Assets/Wpf/{binding.Asset}"));
                var bitmap = new Bitmap(stream);
                // The bitmap is tracked before the rest of the setup so that a later failure still
                // disposes it.
                _iconSources.Add((host, bitmap));
                var image = new DrawingImage
                {
                    Drawing = new ImageDrawing
                    {
                        ImageSource = bitmap,
                        Rect = new Rect(0, 0, 16, 16)
                    }
                };
                ImageProvider.SetProvider(image, iconProvider);
                var dynamicImage = new DynamicImage
                {
                    Name = binding.Host[..^"Host".Length],
                    Source = image,
                    UseMonochrome = false,
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                    ClipToBounds = true
                };
                WorkspaceDesign.UseResource(dynamicImage,
                    DynamicImage.BackgroundHintProperty, "PelrelorWindowBrush");
                host.Content = dynamicImage;
            }
        }
        catch
        {
            // Undoes a partial load before rethrowing.
            ReleaseIcons();
            throw;
        }
    }

    private void ReleaseIcons()
    {
        // Each image's provider and source are detached before its bitmap is disposed.
        foreach (var (host, bitmap) in _iconSources)
        {
            if (host.Content is DynamicImage image)
            {
                if (image.OriginalSource is DrawingImage drawingImage)
                    ImageProvider.SetProvider(drawingImage, null);
                image.Source = null;
            }
            host.Content = null;
            bitmap.Dispose();
        }
        _iconSources.Clear();
    }

    private void UpdateTitleWidth()
    {
        // Until the title has been measured with text, its width fits the placeholder plus 20.8.
        // After that it always fits the actual text plus 5, even once the text is cleared again.
        if (!_hasMeasuredTitleText && string.IsNullOrEmpty(_title.Text))
        {
            var placeholderText = new FormattedText(_title.PlaceholderText ?? string.Empty,
                CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(_title.FontFamily, _title.FontStyle, _title.FontWeight, _title.FontStretch),
                _title.FontSize, Brushes.Black);
            _title.Width = placeholderText.Width + _title.Padding.Left + _title.Padding.Right +
                _title.BorderThickness.Left + _title.BorderThickness.Right + 20.8;
            return;
        }
        _hasMeasuredTitleText = true;
        var text = new FormattedText(_title.Text ?? string.Empty, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(_title.FontFamily, _title.FontStyle, _title.FontWeight, _title.FontStretch),
            _title.FontSize, Brushes.Black);
        _title.Width = text.Width + _title.Padding.Left + _title.Padding.Right +
            _title.BorderThickness.Left + _title.BorderThickness.Right + 5;
    }

    private void BoundPopupToOwner()
    {
        // Earlier bindings are disposed first so they do not pile up; without a top level no
        // binding is made.
        ReleasePopupOwner();
        if (TopLevel.GetTopLevel(this) is not { } topLevel)
            return;
        // The width limit tracks the window: 1000 gives min(960, 760) = 760 and 500 gives 460; the
        // height limit works the same way with 64 and 480, so 300 gives 236.
        _popupWidthBinding = _integrityViewport.Bind(MaxWidthProperty, new Binding
        {
            Source = topLevel,
            Path = "Bounds.Width",
            Converter = new FuncValueConverter<double, double>(static width =>
                Math.Clamp(width - 40, 0, 760))
        });
        _popupHeightBinding = _integrityViewport.Bind(MaxHeightProperty, new Binding
        {
            Source = topLevel,
            Path = "Bounds.Height",
            Converter = new FuncValueConverter<double, double>(static height =>
                Math.Clamp(height - 64, 0, 480))
        });
    }

    private void ReleasePopupOwner()
    {
        _popupWidthBinding?.Dispose();
        _popupWidthBinding = null;
        _popupHeightBinding?.Dispose();
        _popupHeightBinding = null;
    }

    private void InitializeEditorPresentation()
    {
        _typingSmoke = this.FindControl<SenderSmokeLayer>("SenderTypingSmoke");
        _fontFamily = this.FindControl<ComboBox>("SenderEditorFontFamily");
        _fontFamily.ItemsSource = InstalledFonts.FamilyNames;
        // Both picking a list item and typing in the combo box apply a font; _synchronizingFont
        // keeps the editor-to-picker update from applying the font back to the editor.
        _fontFamily.SelectionChanged += (_, _) =>
        {
            if (_fontFamily.SelectedItem is string family)
                ApplyFontFamily(family);
        };
        _fontFamily.PropertyChanged += (_, change) =>
        {
            if (change.Property == ComboBox.TextProperty)
                ApplyFontFamily(_fontFamily.Text);
        };
        _editor.PropertyChanged += (_, change) =>
        {
            if (change.Property == TemplatedControl.FontFamilyProperty)
                SynchronizeFontPicker();
        };
        // Smoke is cleared whenever the editor loses focus.
        _editor.TextArea.LostFocus += (_, _) => ClearSenderSmoke();
        SynchronizeFontPicker();
    }

    private void ApplyFontFamily(string? name)
    {
        if (_synchronizingFont || _detached || _sender is null || !this.IsAttachedToVisualTree())
            return;
        name = name?.Trim();
        // Rejects empty names, names over 256 characters, control characters and the path-like
        // characters '/', '\\', ':' and '#'.
        if (string.IsNullOrEmpty(name) || name.Length > 256 || name.Any(char.IsControl) ||
            name.IndexOfAny(new[] { '/', '\\', ':', '#' }) >= 0)
            return;
        try
        {
            var family = new FontFamily(name);
            // Assigning only when the family differs avoids a redundant editor property change.
            if (_editor.FontFamily != family)
                _editor.FontFamily = family;
        }
        catch (ArgumentException)
        {
        }
    }

    private void SynchronizeFontPicker()
    {
        if (_fontFamily is null)
            return;
        _synchronizingFont = true;
        try
        {
            var name = _editor.FontFamily.Name;
            // Selects the installed name matching case-insensitively, or nothing, while the text
            // shows the editor's font name; SetCurrentValue leaves any bindings in place.
            _fontFamily.SetCurrentValue(SelectingItemsControl.SelectedItemProperty,
                _fontFamily.Items.OfType<string>().FirstOrDefault(item =>
                    string.Equals(item, name, StringComparison.OrdinalIgnoreCase)));
            _fontFamily.SetCurrentValue(ComboBox.TextProperty, name);
        }
        finally
        {
            _synchronizingFont = false;
        }
    }

    private void UpdateSenderSmokeEnabled()
    {
        if (_typingSmoke is null)
            return;
        // Smoke runs only while attached and SmokeEffect is on; turning it off also clears it.
        var enabled = !_detached && _sender?.Common.SmokeEffect == true;
        if (!enabled)
            ClearSenderSmoke();
        _typingSmoke.EffectEnabled = enabled;
    }

    private void ClearSenderSmoke()
    {
        // A new epoch is started and the queued flag dropped along with clearing the layer.
        _smokeEpoch++;
        _smokeQueued = false;
        _typingSmoke?.Clear();
    }
}
