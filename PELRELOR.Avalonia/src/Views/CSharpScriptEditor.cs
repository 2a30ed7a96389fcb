using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Script;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The C# script editor. It hosts <see cref="CSharpScriptSearchPanel"/> and the Roslyn script
/// services through their controllers: completion, diagnostics, quick info, signature help and
/// folding. Source edits made through it are one undo step each and refuse a stale version,
/// read-only text and ranges that split a surrogate pair.
/// </summary>
public sealed partial class CSharpScriptEditor : TextEditor, IAsyncDisposable
{
    private readonly IDisposable? _trace;
    private Action? _unlinkSource;
    private Task? _disposeTask;

    /// <summary>An editor in the code face with every script service on.</summary>
    public CSharpScriptEditor()
    {
        SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("C#");
        ShowLineNumbers = true;
        FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace");
        FontSize = 13;
        ScriptSearch = new CSharpScriptSearchPanel(this);
        Completion = new ScriptCompletionController(this, new RoslynScriptCompletionService());
        Diagnostics = new ScriptDiagnosticsController(this, new RoslynScriptDiagnosticsService(uiCultureMessages: true));
        QuickInfo = new ScriptQuickInfoController(this, new RoslynScriptQuickInfoService());
        SignatureHelp = new ScriptSignatureHelpController(this, new RoslynScriptSignatureHelpService());
        // As a logical child the popup takes the editor's theme and resources.
        LogicalChildren.Add(SignatureHelp.Popup);
        Folding = new ScriptFoldingController(this, new RoslynScriptFoldingService());
        _trace = ScriptTooltipTrace.Attach(this);
        TextArea.AddHandler(KeyDownEvent, SearchKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// The subclass uses the stock editor theme; without this it would find no template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextEditor);

    public CSharpScriptSearchPanel ScriptSearch { get; }

    internal ScriptCompletionController Completion { get; }
    internal ScriptDiagnosticsController Diagnostics { get; }
    internal ScriptQuickInfoController QuickInfo { get; }
    internal ScriptSignatureHelpController SignatureHelp { get; }
    internal ScriptFoldingController Folding { get; }

    /// <summary>
    /// Set by the completion controller while its popup is shown; the tooltips stay closed then.
    /// </summary>
    public bool IsCompletionOpen { get; internal set; }

    /// <summary>
    /// Why the last source edit was refused, or null when it succeeded or there is no specific
    /// reason.
    /// </summary>
    public string? EditErrorMessage { get; private set; }

    /// <summary>
    /// One replacement in the coordinates of the text before any of its batch is applied.
    /// </summary>
    internal sealed record SourceEdit(int Offset, int Length, string Text);

    /// <summary>
    /// False only for an offset strictly between the two halves of a surrogate pair.
    /// </summary>
    internal static bool IsBoundary(TextDocument document, int offset) =>
        offset <= 0 || offset >= document.TextLength
        || !char.IsHighSurrogate(document.GetCharAt(offset - 1)) || !char.IsLowSurrogate(document.GetCharAt(offset));

    public bool TrySelectRange(int offset, int length, Func<bool> isCurrent)
    {
        var document = Document;
        if (_disposeTask is not null || offset < 0 || length < 0 || offset > document.TextLength - length
            || !IsBoundary(document, offset) || !IsBoundary(document, offset + length) || !isCurrent()) return false;
        Select(offset, length);
        return isCurrent() && SelectionStart == offset && SelectionLength == length;
    }

    public void RevealSelection()
    {
        var location = Document.GetLocation(Math.Min(SelectionStart, Document.TextLength));
        ScrollTo(location.Line, location.Column);
        TextArea.Caret.BringCaretToView();
    }

    public bool TryReplaceSourceRange(int offset, int length, string text, object? version = null) =>
        TryApplySourceEdits([new SourceEdit(offset, length, text)], version);

    /// <summary>
    /// Applies ascending, non-overlapping edits as one undo step and leaves the caret after the
    /// last one. With a version, the document must still be at exactly that version.
    /// </summary>
    internal bool TryApplySourceEdits(IReadOnlyList<SourceEdit> edits, object? version)
    {
        EditErrorMessage = null;
        var document = Document;
        if (_disposeTask is not null || IsReadOnly || edits.Count == 0) return false;
        if (version is not null && !ReferenceEquals(document.Version, version))
        {
            EditErrorMessage = Strings.Script_SourceChangedSearchAgain;
            return false;
        }
        var originalLength = document.TextLength;
        long newLength = originalLength;
        var end = 0;
        foreach (var edit in edits)
        {
            if (edit.Text is null || edit.Offset < end || edit.Length < 0 || edit.Offset > originalLength - edit.Length
                || !IsBoundary(document, edit.Offset) || !IsBoundary(document, edit.Offset + edit.Length)) return false;
            end = edit.Offset + edit.Length;
            newLength += edit.Text.Length - edit.Length;
        }
        if (newLength > ScriptEditorEditService.MaximumSourceCharacters)
        {
            EditErrorMessage = Strings.Script_ReplacementTooLong;
            return false;
        }
        // From the last edit back, so the earlier offsets still hold; the update is one undo group.
        document.BeginUpdate();
        try
        {
            for (var index = edits.Count - 1; index >= 0; index--)
                document.Replace(edits[index].Offset, edits[index].Length, edits[index].Text);
        }
        finally
        {
            document.EndUpdate();
        }
        // The text after the last edit is unchanged, so its length places the caret.
        CaretOffset = (int)newLength - (originalLength - end);
        return true;
    }

    /// <summary>
    /// Keeps the text and a workspace's Source in step both ways, starting from the workspace's
    /// (New and Load replace it there). A text the workspace refuses with an ArgumentException is
    /// reported through <paramref name="refused"/>. Disposal unhooks both sides.
    /// </summary>
    internal void FollowSource(INotifyPropertyChanged workspace, Func<string> read, Action<string> write, Action<string> refused)
    {
        Document.Text = read();
        // Set while one side writes the other, so the change does not echo back.
        var synchronizing = false;
        EventHandler edited = (_, _) =>
        {
            if (synchronizing) return;
            synchronizing = true;
            try { write(Text); }
            catch (ArgumentException error) { refused(error.Message); }
            finally { synchronizing = false; }
        };
        PropertyChangedEventHandler replaced = (_, args) =>
        {
            if (synchronizing || args.PropertyName != "Source" || string.Equals(Text, read(), StringComparison.Ordinal)) return;
            synchronizing = true;
            try { Document.Text = read(); }
            finally { synchronizing = false; }
        };
        TextChanged += edited;
        workspace.PropertyChanged += replaced;
        _unlinkSource = () =>
        {
            TextChanged -= edited;
            workspace.PropertyChanged -= replaced;
        };
    }

    public ValueTask DisposeAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposeTask is not null) return new ValueTask(_disposeTask);
        _unlinkSource?.Invoke();
        TextArea.RemoveHandler(KeyDownEvent, SearchKeyDown);
        _trace?.Dispose();
        ScriptSearch.Dispose();
        // Every controller unhooks at once; the task ends when their running requests have.
        var controllers = new IAsyncDisposable[] { Completion, SignatureHelp, QuickInfo, Diagnostics, Folding };
        _disposeTask = Task.WhenAll(controllers.Select(controller => controller.DisposeAsync().AsTask()));
        LogicalChildren.Remove(SignatureHelp.Popup);
        return new ValueTask(_disposeTask);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // ScriptSearch replaces the stock search panel and its Ctrl+F binding.
        SearchPanel?.Uninstall();
    }

    /// <summary>
    /// Ctrl/Cmd+F opens the search; Ctrl/Cmd+H opens it with the replace row.
    /// </summary>
    private void SearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key is not (Key.F or Key.H) || e.KeyModifiers is not (KeyModifiers.Control or KeyModifiers.Meta)) return;
        if (e.Key == Key.H && IsReadOnly) return;
        ScriptSearch.Open(replace: e.Key == Key.H);
        e.Handled = true;
    }
}
