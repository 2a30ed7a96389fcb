/*
 * Builds a two-row grid with a column header on top and the supplied rows ListBox below it. The
 * header shows offset, hex byte-index and ASCII columns. A TranslateTransform shifts the header,
 * and its X is kept at the negative of the list's ScrollViewer horizontal offset, so the header
 * slides with the rows while a clipping wrapper hides what moves out of view. The ScrollViewer
 * exists only after the ListBox template is applied and the pane is attached, so both events try
 * to hook it, and detaching unhooks it. The list's scroll bars are also restyled with a themed
 * track and thumb that never auto-hide.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Hosts the binary rows list below an offset/hex/ASCII column header that follows horizontal scrolling.
/// </summary>
internal sealed class BinaryDataPane : Grid
{
    private readonly ListBox _rows;
    private readonly Grid _columns;
    private readonly StackPanel _headerHex;
    private readonly TextBlock _headerOffset;
    /// <summary>
    /// The header grid uses this as its RenderTransform, and only its X is ever changed, by the
    /// scroll handlers.
    /// </summary>
    private readonly TranslateTransform _headerTranslation = new();
    /// <summary>
    /// Holds the ScrollViewer currently subscribed to, or null. ConnectScroll compares against it
    /// so it never subscribes twice.
    /// </summary>
    private ScrollViewer? _scroll;

    public BinaryDataPane(
        ListBox rows, BinaryRowMetrics metrics, FontFamily font, double contentInset = 5)
    {
        _rows = rows;
        ConfigureOriginalScrollBars(rows);
        UseLayoutRounding = false;
        RowDefinitions = RowDefinitions.Parse("Auto,*");
        // Each header cell below has a 2 px right margin, so the hex column adds 2 px per byte:
        // with 16 bytes per line it is HexWidth + 32.
        var hexWidth = metrics.HexWidth + metrics.BytesPerLine * 2;

        // The width is fixed rather than stretched, so the header keeps the full row width and can
        // be translated past the visible area. Column 2 is a 20 px gap between hex and ASCII, and
        // column 3 is 10 px per byte plus 8, e.g. 168 px for 16 bytes.
        var columns = new Grid
        {
            Name = "BinaryColumnHeader",
            Width = metrics.RowWidth + 36,
            UseLayoutRounding = false,
            RenderTransform = _headerTranslation,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(contentInset, 0, 0, 0),
            ColumnDefinitions = new ColumnDefinitions
            {
                new(metrics.OffsetWidth, GridUnitType.Pixel),
                new(hexWidth, GridUnitType.Pixel),
                new(20, GridUnitType.Pixel),
                new(metrics.BytesPerLine * 10 + 8, GridUnitType.Pixel),
            }
        };
        _columns = columns;
        _headerOffset = new TextBlock
        {
            Text = string.Empty,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = font,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(5, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        WorkspaceDesign.UseResource(
            _headerOffset, TextBlock.ForegroundProperty, "PelrelorHexHeaderTextBrush");
        // Child order matters, because UpdateVisibility addresses the offset label, hex cells and
        // ASCII spacer as Children[0], [1] and [2].
        columns.Children.Add(_headerOffset);

        _headerHex = new StackPanel { Name = "BinaryHeaderCells", Orientation = Orientation.Horizontal, Width = hexWidth };
        for (var column = 0; column < metrics.BytesPerLine; column++)
        {
            BinaryRowMetrics.AddGroupSpacer(_headerHex, column, false);
            var cell = new TextBlock
            {
                Text = column.ToString("X2"),
                FontFamily = font,
                FontSize = 11,
                FontWeight = FontWeight.Normal,
                Margin = new Thickness(0, 0, 2, 0),
                TextAlignment = TextAlignment.Center,
                Width = metrics.CellWidth,
                ClipToBounds = false
            };
            WorkspaceDesign.UseResource(
                cell, TextBlock.ForegroundProperty, "PelrelorHexHeaderTextBrush");
            _headerHex.Children.Add(cell);
        }
        Grid.SetColumn(_headerHex, 1);
        columns.Children.Add(_headerHex);
        // Holds the ASCII column open: 10 px per byte plus the 8 px left margin equals the column
        // 3 width.
        var spacer = new Border { Width = metrics.BytesPerLine * 10, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(spacer, 3);
        columns.Children.Add(spacer);

        var header = new Border
        {
            Name = "BinaryHeaderSurface",
            Child = new Grid { ClipToBounds = true, Children = { columns } },
            Padding = new Thickness(0, 5),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        WorkspaceDesign.UseResource(
            header, Border.BackgroundProperty, "PelrelorHexHeaderBackgroundBrush");
        WorkspaceDesign.UseResource(
            header, Border.BorderBrushProperty, "PelrelorHexColumnSeparatorBrush");
        Children.Add(header);

        Grid.SetRow(rows, 1);
        Children.Add(rows);
        // Either attachment or template application can be the moment the ScrollViewer becomes
        // reachable, so each one calls ConnectScroll. Detaching drops the subscription.
        AttachedToVisualTree += (_, _) => ConnectScroll();
        DetachedFromVisualTree += (_, _) => DisconnectScroll();
        rows.TemplateApplied += RowsTemplateApplied;
    }

    /// <summary>
    /// Recomputes the constructor's offset and hex widths after a metrics or font change. It
    /// resizes only TextBlocks in the hex header and leaves the ASCII column width as it was.
    /// </summary>
    internal void UpdateMetrics(BinaryRowMetrics metrics, FontFamily font)
    {
        var hexWidth = metrics.HexWidth + metrics.BytesPerLine * 2;
        _columns.Width = metrics.RowWidth + 36;
        _columns.ColumnDefinitions[0].Width = new GridLength(metrics.OffsetWidth);
        _columns.ColumnDefinitions[1].Width = new GridLength(hexWidth);
        _headerOffset.FontFamily = font;
        _headerHex.Width = hexWidth;
        foreach (var header in _headerHex.Children.OfType<TextBlock>())
        {
            header.Width = metrics.CellWidth;
            header.FontFamily = font;
        }
    }

    /// <summary>
    /// Hidden parts collapse to zero-width columns. The 20 px gap stays only when hex and ASCII are
    /// both shown, since it separates them.
    /// </summary>
    internal void UpdateVisibility(
        bool offsets, bool hex, bool ascii, BinaryRowMetrics metrics)
    {
        _columns.Children[0].IsVisible = offsets;
        _headerHex.IsVisible = hex;
        // Children[2] is the ASCII spacer Border, not a grid column index.
        _columns.Children[2].IsVisible = ascii;
        _columns.ColumnDefinitions[0].Width = new GridLength(offsets ? metrics.OffsetWidth : 0);
        _columns.ColumnDefinitions[1].Width = new GridLength(
            hex ? metrics.HexWidth + metrics.BytesPerLine * 2 : 0);
        _columns.ColumnDefinitions[2].Width = new GridLength(hex && ascii ? 20 : 0);
        _columns.ColumnDefinitions[3].Width = new GridLength(
            ascii ? metrics.BytesPerLine * 10 + 8 : 0);
    }

    /// <summary>
    /// Keeps the vertical bar always shown and not auto-hidden. It also replaces the ScrollBar
    /// theme inside the list with a rounded track, a thumb and invisible page buttons.
    /// </summary>
    private void ConfigureOriginalScrollBars(ListBox rows)
    {
        ScrollViewer.SetVerticalScrollBarVisibility(rows, ScrollBarVisibility.Visible);
        ScrollViewer.SetAllowAutoHide(rows, false);
        // These theme dictionaries give the track and thumb brush keys separate colours for the
        // dark and light variants, held in this pane's resources.
        Resources.ThemeDictionaries[ThemeVariant.Dark] =
            ScrollPalette("#3E3E42", "#686868");
        Resources.ThemeDictionaries[ThemeVariant.Light] =
            ScrollPalette("#F0F0F0", "#CDCDCD");

        var scrollBar = new ControlTheme(typeof(ScrollBar))
        {
            Setters =
            {
                new Setter(ScrollBar.AllowAutoHideProperty, false),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ScrollBar>((owner, scope) =>
                {
                    // Disables the bar when Maximum does not exceed Minimum, that is, when there
                    // is nothing to scroll.
                    owner.Bind(InputElement.IsEnabledProperty, new Binding
                    {
                        Path = nameof(ScrollBar.Maximum),
                        Source = owner,
                        Converter = new FuncValueConverter<double, bool>(maximum => maximum > owner.Minimum)
                    });
                    // These transparent page buttons fill the track on either side of the thumb,
                    // so clicks there page the view.
                    var decrease = PageButton("PART_PageUpButton", scope);
                    var increase = PageButton("PART_PageDownButton", scope);
                    var thumb = new Thumb
                    {
                        Name = "BinaryScrollThumb",
                        Template = new FuncControlTemplate<Thumb>((_, _) =>
                        {
                            var face = new Border
                            {
                                Name = "BinaryScrollThumbFace",
                                CornerRadius = new CornerRadius(7),
                                Margin = new Thickness(2)
                            };
                            WorkspaceDesign.UseResource(
                                face, Border.BackgroundProperty, "BinaryScrollThumbBrush");
                            return face;
                        })
                    };
                    var track = new Track
                    {
                        Name = "BinaryScrollTrack",
                        Thumb = thumb,
                        DecreaseButton = decrease,
                        IncreaseButton = increase
                    };
                    track.Bind(Track.OrientationProperty, new TemplateBinding(ScrollBar.OrientationProperty));
                    track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
                    track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
                    // The binding is two-way, so dragging the thumb writes the new value back to
                    // the ScrollBar.
                    track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });
                    track.Bind(Track.ViewportSizeProperty, new TemplateBinding(ScrollBar.ViewportSizeProperty));
                    track.Bind(Track.DeferThumbDragProperty, new TemplateBinding(ScrollViewer.IsDeferredScrollingEnabledProperty));
                    // Vertical tracks are reversed so the thumb moves downward as the value grows.
                    track.Bind(Track.IsDirectionReversedProperty, new Binding
                    {
                        Path = nameof(ScrollBar.Orientation),
                        Source = owner,
                        Converter = new FuncValueConverter<Orientation, bool>(
                            orientation => orientation == Orientation.Vertical)
                    });
                    var surface = new Border
                    {
                        Name = "BinaryScrollTrackSurface",
                        Child = track,
                        CornerRadius = new CornerRadius(7)
                    };
                    WorkspaceDesign.UseResource(
                        surface, Border.BackgroundProperty, "BinaryScrollTrackBrush");
                    return surface;
                }))
            }
        };
        // These styles are added to the list's own Styles, so only scroll bars inside this list
        // get the theme and sizes.
        rows.Styles.Add(new Style(selector => selector.OfType<ScrollBar>()) { Setters = { new Setter(StyledElement.ThemeProperty, scrollBar) } });
        rows.Styles.Add(new Style(selector => selector.OfType<ScrollBar>().Class(":vertical"))
        {
            Setters = { new Setter(WidthProperty, 14d), new Setter(MarginProperty, new Thickness(2, 0)) }
        });
        rows.Styles.Add(new Style(selector => selector.OfType<ScrollBar>().Class(":horizontal"))
        {
            Setters = { new Setter(HeightProperty, 14d) }
        });
    }

    private static RepeatButton PageButton(string name, INameScope scope)
    {
        var button = new RepeatButton
        {
            Name = name,
            Focusable = false,
            MinWidth = 0,
            MinHeight = 0,
            Template = new FuncControlTemplate<RepeatButton>((_, _) => new Border { Background = Brushes.Transparent })
        };
        // Registered in the template name scope under the PART_ names so the ScrollBar can find
        // its page buttons.
        scope.Register(name, button);
        return button;
    }

    private static ResourceDictionary ScrollPalette(string track, string thumb) => new()
    {
        ["BinaryScrollTrackBrush"] = new SolidColorBrush(Color.Parse(track)),
        ["BinaryScrollThumbBrush"] = new SolidColorBrush(Color.Parse(thumb))
    };

    private void RowsTemplateApplied(object? sender, TemplateAppliedEventArgs args)
    {
        ConnectScroll();
    }

    private void ConnectScroll()
    {
        // Nothing is hooked before attachment. The attach handler calls this again once the pane
        // is in the tree.
        if (!this.IsAttachedToVisualTree())
        {
            return;
        }

        // The first ScrollViewer found under the list is taken as the one that scrolls the rows.
        var scroll = _rows.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        // If this is the same viewer as before, including both being null, it is already handled,
        // so returning avoids a duplicate handler.
        if (ReferenceEquals(scroll, _scroll))
        {
            return;
        }

        DisconnectScroll();
        _scroll = scroll;
        if (_scroll is not null)
        {
            _scroll.ScrollChanged += ScrollChanged;
            // Syncs at once, so a list that is already scrolled when hooked shows a matching
            // header. For example, an offset of 120 moves the header 120 px left.
            _headerTranslation.X = -_scroll.Offset.X;
        }
    }

    private void ScrollChanged(object? sender, ScrollChangedEventArgs args)
    {
        if (_scroll is not null)
        {
            _headerTranslation.X = -_scroll.Offset.X;
        }
    }

    private void DisconnectScroll()
    {
        if (_scroll is not null)
        {
            _scroll.ScrollChanged -= ScrollChanged;
        }
        // Cleared even when there was nothing to unsubscribe, so a later ConnectScroll treats any
        // viewer it finds as new.
        _scroll = null;
    }
}
