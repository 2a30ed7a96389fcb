using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using PELRELOR.Avalonia.ViewModels;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Keeps a monitor editor on its document's presentation settings: word highlighting, and the
/// text and selection colours from the settings, or the theme brushes when none is set.
/// </summary>
internal sealed class MonitorEditorAppearance : IDisposable
{
    private readonly PelrelorTextEditor _editor;
    private readonly WorkspaceDocumentVM _document;
    private IDisposable? _foreground;
    private IDisposable? _selection;

    public MonitorEditorAppearance(PelrelorTextEditor editor, WorkspaceDocumentVM document)
    {
        _editor = editor;
        _document = document;
        document.PropertyChanged += DocumentChanged;
        Apply();
    }

    private void DocumentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(WorkspaceDocumentVM.MonitorWordHighlight)
            or nameof(WorkspaceDocumentVM.MonitorForegroundArgb) or nameof(WorkspaceDocumentVM.MonitorSelectionArgb))
            Apply();
    }

    private void Apply()
    {
        _editor.WordHighlight = _document.MonitorWordHighlight;
        _foreground = Use(_editor, TemplatedControl.ForegroundProperty, _document.MonitorForegroundArgb, "PelrelorTextBrush", _foreground);
        _selection = Use(_editor.TextArea, TextArea.SelectionBrushProperty, _document.MonitorSelectionArgb, "PelrelorHexSelectionBrush", _selection);
    }

    /// <summary>
    /// A local binding replaces the view's theme binding, so switching back to the theme brush
    /// binds the resource again rather than clearing the value.
    /// </summary>
    private static IDisposable Use(StyledElement element, AvaloniaProperty property, uint? argb, string resourceKey, IDisposable? previous)
    {
        previous?.Dispose();
        return argb is { } value
            ? element.Bind(property, new Binding { Source = new SolidColorBrush(Color.FromUInt32(value)) })
            : element.Bind(property, new DynamicResourceExtension(resourceKey));
    }

    public void Dispose()
    {
        _document.PropertyChanged -= DocumentChanged;
        _foreground?.Dispose();
        _selection?.Dispose();
    }
}
