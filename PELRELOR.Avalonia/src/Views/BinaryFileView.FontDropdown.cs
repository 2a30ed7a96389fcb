/*
 * Styles and sizes the dropdown of a font-family combo box in the binary file view. The item theme
 * draws each row in the font it names, with flat two-border chrome. SetPopup attaches the popup,
 * drops the cached scroll viewer and chrome, and wraps the content in a shadow. Opened needs the
 * popup's visual tree to exist: it finds the scroll viewer and an enclosing border, fixes their
 * sizes and scroll bars, scrolls to the selection, then calls GrowWidth. GrowWidth runs again on
 * every scroll and widens the chrome to fit the widest visible row measured so far.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Primitives;
using PELRELOR.Avalonia.Services;
using PELRELOR.Common.IO;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl
{
    private sealed partial class FontFamilyDropdownPresentation
    {
        /// <summary>
        /// Builds a new theme on each call. The FontFamily setter uses a Binding with no path, so
        /// each row's font comes from its data context: a null or empty name falls back to the
        /// default font, and any other string is used as the family name. FontSize 15, Padding 3
        /// and the two one-pixel borders are the figures that GrowWidth repeats when it measures
        /// rows.
        /// </summary>
        private static ControlTheme ItemTheme() => new ControlTheme(typeof(ComboBoxItem))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MarginProperty, new Thickness()),
                new Setter(Layoutable.UseLayoutRoundingProperty, false),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(3, 0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius()),
                new Setter(TemplatedControl.FontSizeProperty, 15d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(
                    TemplatedControl.FontFamilyProperty,
                    new Binding
                    {
                        Converter = new FuncValueConverter<string?, FontFamily>(name =>
                            string.IsNullOrEmpty(name)
                                ? FontFamily.Default
                                : new FontFamily(name)),
                    }),
                new Setter(
                    TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("BinaryFontFamilyForeground")),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentControl.HorizontalContentAlignmentProperty,
                    HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty,
                    VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<ComboBoxItem>((owner, scope) =>
                    {
                        // The template is a content presenter inside an inner border, inside an
                        // outer border that takes the item's background, border brush and
                        // thickness.
                        var presenter = new ContentPresenter
                        {
                            Name = "PART_ContentPresenter",
                            UseLayoutRounding = false,
                        };
                        // Registering the presenter under its PART_ name makes it findable in the
                        // template's name scope.
                        scope.Register(presenter.Name, presenter);
                        presenter.Bind(ContentPresenter.ContentProperty,
                            new TemplateBinding(ContentControl.ContentProperty));
                        presenter.Bind(ContentPresenter.ContentTemplateProperty,
                            new TemplateBinding(ContentControl.ContentTemplateProperty));
                        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty,
                            new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty,
                            new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                        // A one-pixel inner border sits beneath the one-pixel outer theme border.
                        var innerChrome = new Border
                        {
                            Name = "BinaryFontFamilyInnerChrome",
                            Child = presenter,
                            BorderThickness = new Thickness(1),
                            BorderBrush = Brushes.Transparent,
                            UseLayoutRounding = false,
                        };
                        // The item's Padding goes on the inner border, inside both one-pixel
                        // borders. This keeps the highlight edge flush with the row.
                        innerChrome.Bind(Decorator.PaddingProperty,
                            new TemplateBinding(TemplatedControl.PaddingProperty));
                        var chrome = new Border
                        {
                            Name = "BinaryFontFamilyItemChrome",
                            Child = innerChrome,
                            UseLayoutRounding = false,
                        };
                        // The outer border carries the item's background and border brush, so the
                        // :selected and :pointerover styles below recolour the whole row.
                        chrome.Bind(Border.BorderThicknessProperty,
                            new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                        chrome.Bind(Border.BackgroundProperty,
                            new TemplateBinding(TemplatedControl.BackgroundProperty));
                        chrome.Bind(Border.BorderBrushProperty,
                            new TemplateBinding(TemplatedControl.BorderBrushProperty));
                        return chrome;
                    })),
            },
            Children =
            {
                new Style(s => s.Nesting().Class(":selected"))
                {
                    // Background and border both take the same selection brush, so a highlighted
                    // row shows as one solid block, with its one-pixel border blending into the
                    // fill.
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty,
                            new DynamicResourceExtension("BinaryFontFamilySelection")),
                        new Setter(TemplatedControl.BorderBrushProperty,
                            new DynamicResourceExtension("BinaryFontFamilySelection")),
                    },
                },
                new Style(s => s.Nesting().Class(":pointerover"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty,
                            new DynamicResourceExtension("BinaryFontFamilySelection")),
                        new Setter(TemplatedControl.BorderBrushProperty,
                            new DynamicResourceExtension("BinaryFontFamilySelection")),
                    },
                },
            },
        };

        /// <summary>
        /// The ScrollChanged handler must be removed from the old scroll viewer before the
        /// reference is cleared, or it would keep calling GrowWidth. Clearing _scroll and _chrome
        /// makes Opened find them again in the new popup.
        /// </summary>
        public void SetPopup(Popup? popup)
        {
            if (_scroll is not null)
                _scroll.ScrollChanged -= ScrollChanged;
            _popup = popup;
            _scroll = null;
            _chrome = null;
            if (popup is not null)
            {
                // The list drops from the bottom edge, aligned to the left, with no gap.
                popup.Placement = PlacementMode.BottomEdgeAlignedLeft;
                popup.Margin = new Thickness();
                InstallShadow(popup);
            }
        }

        /// <summary>
        /// Does nothing while the popup is open, or when the content is not laid out as a
        /// ChromedPopup holding a Decorator that holds a ShadowChrome. Otherwise it puts a
        /// WpfPopupShadowChrome between the popup and the decorator.
        /// </summary>
        private static void InstallShadow(Popup popup)
        {
            if (popup.IsOpen)
                return;
            if (popup is not ChromedPopup chromed
                || popup.Child is not Decorator decorator
                || decorator.Child is not ShadowChrome chrome)
            {
                return;
            }

            // The bottom padding leaves 16 units in all for the shadow beneath the list, after
            // counting the chrome's own bottom margin. For example, a margin of 4 gives a padding
            // of 12, and a margin of 20 gives 0 rather than a negative value.
            var shadow = new WpfPopupShadowChrome(
                WpfPopupShadowFrame.Font,
                chrome)
            {
                Name = "BinaryFontFamilyDropdownShadow",
                Padding = new Thickness(
                    0,
                    0,
                    0,
                    Math.Max(0d, 16d - chrome.Margin.Bottom)),
            };
            // The built-in shadow is made invisible and its animation is turned off, so the
            // wrapper's shadow is the only one shown.
            chromed.ShadowOpacity = 0;
            chrome.IsAnimationEnabled = false;
            // The decorator has to be detached from the popup before it can become the shadow's
            // child, because a control can have only one parent.
            popup.Child = null;
            shadow.Child = decorator;
            popup.Child = shadow;
        }

        private void Opened()
        {
            var popup = _popup?.Child;
            if (popup is null)
                return;
            // Forcing a layout pass first makes sure the popup's template has been applied, so the
            // scroll viewer exists in the visual tree.
            var root = TopLevel.GetTopLevel(popup);
            root?.UpdateLayout();
            var scroll = popup.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();
            if (scroll is null)
                return;
            // The handler is moved only when a different scroll viewer turns up. Opening the
            // dropdown again therefore never subscribes twice.
            if (!ReferenceEquals(scroll, _scroll))
            {
                if (_scroll is not null)
                    _scroll.ScrollChanged -= ScrollChanged;
                _scroll = scroll;
                scroll.ScrollChanged += ScrollChanged;
            }

            // The outermost Border enclosing the scroll viewer is the dropdown chrome.
            _chrome = popup.GetVisualDescendants()
                .Prepend(popup)
                .OfType<Border>()
                .LastOrDefault(border => border.GetVisualDescendants().Contains(scroll));
            if (_chrome is not null)
            {
                if (!_chrome.Classes.Contains("binary-font-family-dropdown-chrome"))
                    _chrome.Classes.Add("binary-font-family-dropdown-chrome");
                _chrome.BorderThickness = new Thickness(1);
                _chrome.Padding = new Thickness();
                _chrome.CornerRadius = new CornerRadius();
                // 320 leaves room for the 318-high scroll viewer plus the one-pixel top and bottom
                // borders.
                _chrome.MaxHeight = 320;
                // The list starts as wide as the combo box. GrowWidth may widen it later.
                _chrome.MinWidth = _family.Width;
                _chrome.UseLayoutRounding = false;
                WorkspaceDesign.UseResource(
                    _chrome,
                    Border.BackgroundProperty,
                    "PelrelorCanvasBrush");
                WorkspaceDesign.UseResource(
                    _chrome,
                    Border.BorderBrushProperty,
                    "PelrelorGroupBorderBrush");
            }
            scroll.Padding = new Thickness();
            scroll.BorderThickness = new Thickness();
            scroll.MaxHeight = 318;
            // Horizontal scrolling is disabled, so wide font names have to be handled by widening
            // the chrome.
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Auto-hide is turned off so the vertical bar always takes up its full width.
            // GrowWidth counts that width.
            ScrollViewer.SetAllowAutoHide(scroll, false);

            var verticalBars = scroll.GetVisualDescendants()
                .OfType<ScrollBar>()
                .Where(bar => bar.Orientation == Orientation.Vertical);
            foreach (var bar in verticalBars)
            {
                // 16.8 is the same scroll-bar width that GrowWidth adds to the row width.
                bar.Width = 16.8;
                bar.MinWidth = 16.8;
                bar.AllowAutoHide = false;
                WpfFontFamilyScrollBarTheme.Apply(bar);
            }

            root?.UpdateLayout();
            // The selected family is brought into view so its row counts toward the width.
            if (_family.SelectedIndex >= 0)
            {
                // Each scroll step is followed by a layout pass, so the next step sees up-to-date
                // containers and viewport sizes.
                _family.ScrollIntoView(_family.SelectedIndex);
                root?.UpdateLayout();
                var container = _family.ContainerFromIndex(_family.SelectedIndex);
                if (container is not null)
                {
                    var presenter = scroll.GetVisualDescendants()
                        .OfType<ScrollContentPresenter>()
                        .FirstOrDefault();
                    if (presenter is not null && presenter.Viewport.Height > 0)
                    {
                        // The target rectangle is a full viewport tall. This scrolls the selected
                        // row into view before the visible rows are measured.
                        presenter.BringDescendantIntoView(
                            container,
                            new Rect(0, 0, container.Bounds.Width, presenter.Viewport.Height));
                        root?.UpdateLayout();
                    }
                }
            }
            // GrowWidth returns at once if the popup is not reported as open.
            GrowWidth();
        }

        private void ScrollChanged(object? sender, ScrollChangedEventArgs args)
            => GrowWidth();

        /// <summary>
        /// The flag guards against re-entry, because raising MinWidth can set off layout and scroll
        /// events that call back in here. The finally block clears the flag on every path,
        /// including the early return.
        /// </summary>
        private void GrowWidth()
        {
            if (_updatingWidth || _popup?.IsOpen != true
                || _scroll is null || _chrome is null)
            {
                return;
            }

            _updatingWidth = true;
            try
            {
                var presenter = _scroll.GetVisualDescendants()
                    .OfType<ScrollContentPresenter>().FirstOrDefault();
                if (presenter is null)
                    return;
                // Only rows whose Content is a string and that overlap the viewport vertically are
                // measured. A row is skipped when its bottom is at or above 0, or its top is at or
                // below the viewport height.
                foreach (var item in _scroll.GetVisualDescendants().OfType<ComboBoxItem>())
                {
                    var row = item.Content as string;
                    var position = row is null
                        ? null
                        : item.TranslatePoint(new Point(), presenter);
                    if (row is null
                        || position is null
                        || position.Value.Y + item.Bounds.Height <= 0
                        || position.Value.Y >= presenter.Viewport.Height)
                    {
                        continue;
                    }
                    // Each name is measured in its own font at size 15, matching the item theme.
                    // The brush does not affect the width that is read.
                    var text = new FormattedText(
                        row,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(new FontFamily(row), weight: FontWeight.Normal),
                        15,
                        Brushes.Black);
                    // The extra 10 is the row's chrome: Padding 3 on each side, plus the outer and
                    // inner one-pixel borders on each side. _greatestRowWidth only ever grows, so
                    // rows that have scrolled out of view still count.
                    _greatestRowWidth = Math.Max(
                        _greatestRowWidth,
                        text.Width + 10);
                }
                // The row width is increased by the 16.8 scroll bar and the chrome's two one-pixel
                // side borders. For example, a 120-wide name gives 130, and 130 + 16.8 + 2 =
                // 148.8, unless the combo box is wider.
                var requiredWidth = Math.Max(
                    _family.Width,
                    _greatestRowWidth
                        + 16.8
                        + 2);
                // MinWidth is only ever raised here, so the list never shrinks while scrolling.
                if (_chrome.MinWidth < requiredWidth)
                    _chrome.MinWidth = requiredWidth;
            }
            finally
            {
                _updatingWidth = false;
            }
        }
    }

    /// <summary>
    /// Rounds the measured size up to whole units, so a fractional desired width such as 148.8
    /// becomes 149.
    /// </summary>
    private sealed class FontPopupPixelSnapper : Decorator
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            var size = base.MeasureOverride(availableSize);
            return new Size(Math.Ceiling(size.Width), Math.Ceiling(size.Height));
        }
    }

    /// <summary>
    /// Holds an offset together with a flag named Ascii. As a record it compares by value.
    /// </summary>
    private sealed record BinaryCellAddress(long Offset, bool Ascii);
}
