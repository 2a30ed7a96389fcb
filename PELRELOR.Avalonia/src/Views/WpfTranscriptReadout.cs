/*
 * Turns an existing TextBox into a transcript view in one of two modes. PowerShell mode uses one
 * dark palette for both themes, wraps text, has no border, shows the vertical scroll bar only as
 * needed, and sets line height to 1.2 times the font size. The default mode uses a palette per
 * theme, keeps both scroll bars visible at 16.8 wide, and overlays a 37-wide strip of
 * non-interactive margins on the left. The constructor replaces the box's ControlTheme with a
 * template of border, grid, ScrollViewer and OutputTextPresenter bound back to the box. A
 * PropertyChanged listener keeps the font family in step until Dispose detaches it.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace PELRELOR.Avalonia.Views;

internal sealed class WpfTranscriptReadout : IDisposable
{
    private readonly TextBox _editor;
    private readonly bool _powerShell;
    /// <summary>
    /// The family last chosen from outside, kept apart from any family UpdateFont puts in its place
    /// so it can be restored when the substitution no longer applies.
    /// </summary>
    private FontFamily _originalFamily;
    /// <summary>
    /// Set while UpdateFont writes FontFamily; without it the change event from that write would
    /// store the substituted family in _originalFamily.
    /// </summary>
    private bool _updatingFont;
    private bool _disposed;

    internal WpfTranscriptReadout(TextBox editor, bool powerShell = false)
    {
        _editor = editor;
        _powerShell = powerShell;
        // Captured before UpdateFont may replace the family.
        _originalFamily = editor.FontFamily;
        editor.PropertyChanged += FontChanged;
        // Runs after the handler is subscribed; the _updatingFont guard keeps this first write
        // from overwriting _originalFamily.
        UpdateFont();
        // In PowerShell mode both theme variants get the same colors, so the view looks the same
        // in light and dark; the default mode gets one palette per variant.
        editor.Resources.ThemeDictionaries[ThemeVariant.Dark] = powerShell
            ? Palette("#1E1E1E", "#D4D4D4", "#1E1E1E")
            : Palette("#111113", "#E8E8E8", "#50535B");
        editor.Resources.ThemeDictionaries[ThemeVariant.Light] = powerShell
            ? Palette("#1E1E1E", "#D4D4D4", "#1E1E1E")
            : Palette("#FFFFFF", "#1A1A1B", "#C2C4C7");
        // The three keys used here are the ones Palette fills in each theme dictionary.
        WorkspaceDesign.UseResource(editor, TemplatedControl.BackgroundProperty, "TranscriptCanvasBrush");
        WorkspaceDesign.UseResource(editor, TemplatedControl.ForegroundProperty, "TranscriptTextBrush");
        WorkspaceDesign.UseResource(editor, TemplatedControl.BorderBrushProperty, "TranscriptBorderBrush");
        // A default Thickness is zero on all sides, so PowerShell mode draws no border.
        editor.BorderThickness = powerShell ? default : new(1);
        editor.Padding = default;
        // Wrapping in PowerShell mode goes with the disabled horizontal scroll bar just below; the
        // default mode keeps long lines unwrapped and scrollable.
        editor.TextWrapping = powerShell ? TextWrapping.Wrap : TextWrapping.NoWrap;
        editor.UseLayoutRounding = false;
        ScrollViewer.SetHorizontalScrollBarVisibility(editor,
            powerShell ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Visible);
        ScrollViewer.SetVerticalScrollBarVisibility(editor,
            powerShell ? ScrollBarVisibility.Auto : ScrollBarVisibility.Visible);
        if (powerShell)
        {
            editor.SelectionBrush = new SolidColorBrush(Color.Parse("#264F78"));
            editor.CaretBrush = new SolidColorBrush(Color.Parse("#AEAFAD"));
            // Line height follows font size through the converter, so a size of 14 gives a line
            // height of 16.8.
            editor.Bind(TextBox.LineHeightProperty, new Binding("FontSize")
            {
                Source = editor,
                Converter = new FuncValueConverter<double, double>(size => size * 1.2)
            });
        }
        // The replaced template registers PART_TextPresenter and PART_ScrollViewer in the name
        // scope so TextBox can find its presenter and scroll viewer by those names.
        editor.Theme = new ControlTheme(typeof(TextBox))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<TextBox>((owner, scope) =>
                    {
                        var presenter = new WpfOutputReadout.OutputTextPresenter(owner, 12, 17)
                        {
                            Name = "PART_TextPresenter",
                            UseLayoutRounding = false,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            VerticalAlignment = VerticalAlignment.Top
                        };
                        scope.Register(presenter.Name, presenter);
                        // TwoWay lets text changed through the presenter flow back to the
                        // TextBox's Text.
                        presenter.Bind(TextPresenter.TextProperty, new TemplateBinding(TextBox.TextProperty) { Mode = BindingMode.TwoWay });
                        presenter.Bind(TextPresenter.CaretIndexProperty, new TemplateBinding(TextBox.CaretIndexProperty));
                        presenter.Bind(TextPresenter.SelectionStartProperty, new TemplateBinding(TextBox.SelectionStartProperty));
                        presenter.Bind(TextPresenter.SelectionEndProperty, new TemplateBinding(TextBox.SelectionEndProperty));
                        presenter.Bind(TextPresenter.TextWrappingProperty, new TemplateBinding(TextBox.TextWrappingProperty));
                        presenter.Bind(TextPresenter.TextAlignmentProperty, new TemplateBinding(TextBox.TextAlignmentProperty));
                        presenter.Bind(TextElement.FontFamilyProperty, new TemplateBinding(TemplatedControl.FontFamilyProperty));
                        presenter.Bind(TextElement.FontSizeProperty, new TemplateBinding(TemplatedControl.FontSizeProperty));
                        presenter.Bind(TextElement.FontWeightProperty, new TemplateBinding(TemplatedControl.FontWeightProperty));
                        presenter.Bind(TextElement.FontStyleProperty, new TemplateBinding(TemplatedControl.FontStyleProperty));
                        presenter.Bind(TextElement.FontStretchProperty, new TemplateBinding(TemplatedControl.FontStretchProperty));
                        presenter.Bind(TextElement.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                        presenter.Bind(TextElement.FontFeaturesProperty, new TemplateBinding(TextElement.FontFeaturesProperty));
                        presenter.Bind(TextPresenter.LetterSpacingProperty, new TemplateBinding(TextElement.LetterSpacingProperty));
                        presenter.Bind(TextPresenter.LineHeightProperty, new TemplateBinding(TextBox.LineHeightProperty));
                        presenter.Bind(TextPresenter.SelectionBrushProperty, new TemplateBinding(TextBox.SelectionBrushProperty));
                        presenter.Bind(TextPresenter.SelectionForegroundBrushProperty, new TemplateBinding(TextBox.SelectionForegroundBrushProperty));
                        presenter.Bind(TextPresenter.CaretBrushProperty, new TemplateBinding(TextBox.CaretBrushProperty));
                        presenter.Bind(TextPresenter.CaretBlinkIntervalProperty, new TemplateBinding(TextBox.CaretBlinkIntervalProperty));
                        // The presenter is wrapped in a Grid so the scroll viewer holds the grid
                        // and not the presenter itself.
                        var presenterHost = new Grid { Name = "TranscriptScrollableContent", UseLayoutRounding = false };
                        presenterHost.Children.Add(presenter);
                        var scroll = new ScrollViewer
                        {
                            Name = "PART_ScrollViewer",
                            Content = presenterHost,
                            UseLayoutRounding = false
                        };
                        var contentHost = new Grid { UseLayoutRounding = false };
                        contentHost.Children.Add(scroll);
                        // The width of 37 equals the column widths 18 + 8 + 11 and the left margin
                        // given to the content presenter below.
                        var margins = new Grid
                        {
                            Name = "TranscriptFixedMargins",
                            Width = 37,
                            ColumnDefinitions = ColumnDefinitions.Parse("18,8,11"),
                            UseLayoutRounding = false,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                            IsHitTestVisible = false
                        };
                        // The !powerShell test is part of the loop condition, so in PowerShell
                        // mode no margin borders are created.
                        for (var column = 0; !powerShell && column < 3; column++)
                        {
                            // The name comes from the array by column index, 0 to 2, giving each
                            // of the three columns its own named border.
                            Border border = new()
                            {
                                Name = new[]
                                {
                                    "TranscriptIndicatorMargin",
                                    "TranscriptSelectionMargin",
                                    "TranscriptOutliningMargin"
                                }[column],
                                Background = Brushes.Transparent,
                                IsHitTestVisible = false,
                                UseLayoutRounding = false
                            };
                            Grid.SetColumn(border, column);
                            margins.Children.Add(border);
                        }
                        if (!powerShell)
                        {
                            // 16.8 matches the Width and Height set on the scroll bars by the
                            // styles below.
                            scroll.Resources["ScrollBarSize"] = 16.8d;
                            ScrollViewer.SetAllowAutoHide(scroll, false);
                            // The vertical bar starts 14.8 below the top and uses its own theme;
                            // auto-hide is off for both bars so they stay visible.
                            scroll.Styles.Add(new Style(selector =>
                                selector.OfType<ScrollBar>().Class(":vertical"))
                            {
                                Setters =
                                {
                                    new Setter(Layoutable.WidthProperty, 16.8d),
                                    new Setter(Layoutable.MinWidthProperty, 16.8d),
                                    new Setter(Layoutable.MarginProperty,
                                        new Thickness(0, 14.8, 0, 0)),
                                    new Setter(StyledElement.ThemeProperty,
                                        WpfTranscriptScrollBarTheme.VerticalTheme),
                                    new Setter(ScrollBar.AllowAutoHideProperty, false)
                                }
                            });
                            scroll.Styles.Add(new Style(selector =>
                                selector.OfType<ScrollBar>().Class(":horizontal"))
                            {
                                Setters =
                                {
                                    new Setter(Layoutable.HeightProperty, 16.8d),
                                    new Setter(Layoutable.MinHeightProperty, 16.8d),
                                    new Setter(StyledElement.ThemeProperty,
                                        WpfTranscriptScrollBarTheme.HorizontalTheme),
                                    new Setter(ScrollBar.AllowAutoHideProperty, false)
                                }
                            });
                            // The ScrollContentPresenter exists only after the ScrollViewer's
                            // template is applied, so it is looked up here and not when the
                            // template is built.
                            scroll.TemplateApplied += (_, _) =>
                            {
                                var presenter = scroll.GetVisualDescendants()
                                    .OfType<ScrollContentPresenter>()
                                    .FirstOrDefault();
                                // When no content presenter is found, the margin setup is skipped.
                                if (presenter is null) return;
                                // Moves the content 37 to the right so text starts past the margin
                                // strip, and clips it so scrolled text does not draw into that
                                // strip.
                                presenter.SetCurrentValue(Layoutable.MarginProperty, new Thickness(37, 0, 0, 0));
                                presenter.SetCurrentValue(Visual.ClipToBoundsProperty, true);
                                // The margin strip's height follows the content presenter's
                                // bounds, so it spans the visible text area.
                                margins.Bind(Layoutable.HeightProperty, new Binding("Bounds")
                                {
                                    Source = presenter,
                                    Converter = new FuncValueConverter<Rect, double>(rect => rect.Height)
                                });
                            };
                            // Added after the ScrollViewer, so the strip is drawn on top of it in
                            // the same grid cell.
                            contentHost.Children.Add(margins);
                        }
                        scope.Register(scroll.Name, scroll);
                        // Binds to the attached scroll bar visibility set on the editor in the
                        // constructor, so those values reach the inner ScrollViewer.
                        scroll.Bind(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                            new TemplateBinding(ScrollViewer.HorizontalScrollBarVisibilityProperty));
                        scroll.Bind(ScrollViewer.VerticalScrollBarVisibilityProperty,
                            new TemplateBinding(ScrollViewer.VerticalScrollBarVisibilityProperty));
                        // Background and border come from the TextBox, which takes them from the
                        // palette resources.
                        return new Border
                        {
                            Name = "TranscriptEditorChrome",
                            Child = contentHost,
                            UseLayoutRounding = false,
                            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                            [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                            [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty)
                        };
                    }))
            }
        };
    }

    /// <summary>
    /// Builds the three brushes for one theme variant under the keys the constructor uses;
    /// Color.Parse throws on a string it cannot parse.
    /// </summary>
    private static ResourceDictionary Palette(string background, string foreground, string border) => new()
    {
        ["TranscriptCanvasBrush"] = new SolidColorBrush(Color.Parse(background)),
        ["TranscriptTextBrush"] = new SolidColorBrush(Color.Parse(foreground)),
        ["TranscriptBorderBrush"] = new SolidColorBrush(Color.Parse(border))
    };

    /// <summary>
    /// Ignores changes after Dispose and changes caused by UpdateFont's own write.
    /// </summary>
    private void FontChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (_disposed || _updatingFont) return;
        // A family set from outside becomes the new original before the substitution is worked out
        // again.
        if (change.Property == TemplatedControl.FontFamilyProperty) _originalFamily = _editor.FontFamily;
        if (change.Property == TemplatedControl.FontFamilyProperty ||
            change.Property == TemplatedControl.FontSizeProperty ||
            change.Property == TemplatedControl.FontStyleProperty ||
            change.Property == TemplatedControl.FontWeightProperty ||
            change.Property == TemplatedControl.FontStretchProperty) UpdateFont();
    }

    /// <summary>
    /// Substitutes a family only in the default mode and only when the size is within 0.001 of 12;
    /// with 12.0 the family comes from OutputFontCollection for the current style, weight and
    /// stretch, with 13 it falls back to _originalFamily. A null lookup result also falls back.
    /// </summary>
    private void UpdateFont()
    {
        var family = !_powerShell && Math.Abs(_editor.FontSize - 12) < .001
            ? OutputFontCollection.GetFamily(new Typeface(_originalFamily, _editor.FontStyle,
                _editor.FontWeight, _editor.FontStretch))
            : null;
        // The try/finally clears the flag even if the write throws, so later changes are not
        // ignored forever.
        _updatingFont = true;
        try { _editor.SetCurrentValue(TemplatedControl.FontFamilyProperty, family ?? _originalFamily); }
        finally { _updatingFont = false; }
    }

    /// <summary>
    /// Calling this more than once does nothing extra; it only detaches the font listener and
    /// leaves the theme, resources and template on the editor.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _editor.PropertyChanged -= FontChanged;
    }

}
