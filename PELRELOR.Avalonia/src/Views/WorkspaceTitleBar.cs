using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ActiproControls = ActiproSoftware.UI.Avalonia.Controls;
using ActiproPrimitives = ActiproSoftware.UI.Avalonia.Controls.Primitives;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The workspace's title bar: the window title bar, with the title
/// column sized and placed so it fits between the caption buttons and
/// the icon, the left content and the right content.
///
/// - the caption buttons and the icon are read off the template parts
///   <c>PART_CaptionButtons</c> and <c>PART_Icon</c>, on whichever side
///   the buttons are docked;
/// - the left slot is capped at the width the layout leaves it when
///   the parts overflow;
/// - the account mark on the right is told whether it has room;
/// - the title is placed at the layout's column, or keeps its own
///   centred placement, which is restored when the element leaves.
///
/// The layout itself is computed by <see cref="WpfTitleBarRules"/>.
/// </summary>
internal sealed class WorkspaceTitleBar : ActiproControls.WindowTitleBar
{
    // Styled as the base window title bar.
    protected override Type StyleKeyOverride => typeof(ActiproControls.WindowTitleBar);

    public static readonly StyledProperty<TextBlock?> TitleTextProperty =
        AvaloniaProperty.Register<WorkspaceTitleBar, TextBlock?>(nameof(TitleText));

    /// <summary>
    /// The title element to keep centred and to shrink in place.
    /// </summary>
    public TextBlock? TitleText
    {
        get => GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    private Control? _captionButtons;
    private Control? _icon;
    private TitlePlacement _centredTitle;
    private TitlePlacement? _placedTitle;
    private double _markWidth;

    /// <summary>
    /// The layout the last measure computed.
    /// </summary>
    internal WpfTitleBarRules.Layout? CurrentLayout { get; private set; }

    // The measured parts the layout was computed from. Null where
    // nothing was measured yet.
    internal WpfTitleBarRules.Parts? CurrentParts { get; private set; }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        _captionButtons = e.NameScope.Find<Control>("PART_CaptionButtons");
        _icon = e.NameScope.Find<Control>("PART_Icon");
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == TitleTextProperty)
        {
            if (change.OldValue is TextBlock oldTitle)
            {
                oldTitle.PropertyChanged -= TitleChanged;
                // The bar only changed the old title's placing values once a placement was
                // applied. In that case its centred placement is written back before it is let go.
                if (_placedTitle is not null)
                    _centredTitle.ApplyTo(oldTitle);
            }
            // Clearing this makes the next measure apply a placement to the new title even when it
            // equals the last one.
            _placedTitle = null;
            if (change.NewValue is TextBlock newTitle)
            {
                // The centred placement is captured before this bar writes anything to the title.
                // It is restored whenever the layout centres the header.
                _centredTitle = TitlePlacement.Of(newTitle);
                newTitle.PropertyChanged += TitleChanged;
            }
            InvalidateMeasure();
        }
        else if (change.Property == LeftContentProperty)
        {
            if (change.OldValue is TitleBarSlot oldSlot)
            {
                oldSlot.NaturalWidthChanged -= PartChanged;
                // Once the slot leaves, it should not keep a cap set by this bar.
                oldSlot.ClearValue(MaxWidthProperty);
            }
            if (change.NewValue is TitleBarSlot newSlot)
                newSlot.NaturalWidthChanged += PartChanged;
        }
        else if (change.Property == RightContentProperty)
        {
            if (change.OldValue is TitleBarAccountMark oldMark)
            {
                oldMark.WantedChanged -= PartChanged;
                // A mark that leaves is left showing, not hidden by a layout it no longer belongs
                // to.
                oldMark.HasRoom = true;
            }
            if (change.NewValue is TitleBarAccountMark newMark)
                newMark.WantedChanged += PartChanged;
            // A new right part must not inherit the old mark's remembered width.
            _markWidth = 0;
        }
    }

    // The title properties that change its measured width.
    private void TitleChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == TextBlock.TextProperty
            || args.Property == TextBlock.FontSizeProperty
            || args.Property == TextBlock.FontFamilyProperty
            || args.Property == TextBlock.FontWeightProperty
            || args.Property == TextBlock.FontStyleProperty
            || args.Property == TextBlock.FontStretchProperty
            || args.Property == TextBlock.LetterSpacingProperty
            || args.Property == TextBlock.PaddingProperty)
            PartChanged(sender, args);
    }

    private bool _measuring;

    private void PartChanged(object? sender, EventArgs args)
    {
        // A part reporting a change while this bar is measuring is
        // already taken into account by the running pass.
        if (!_measuring)
            InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Set before anything below can raise a part change, so PartChanged does not invalidate
        // the measure this pass is answering; the finally clears it even when a part's measure
        // throws.
        _measuring = true;
        try
        {
            // Desired sizes must be fresh before they are read.
            if (LeftContent is Control left && !left.IsMeasureValid)
                Remeasure(left);
            if (RightContent is Control right && !right.IsMeasureValid)
                Remeasure(right);

            var desiredSize = base.MeasureOverride(availableSize);

            // An unbounded width cannot be split among the parts. Then the base size is returned,
            // and no layout or title placement is recorded.
            if (!double.IsFinite(availableSize.Width) || ReadParts() is not { } parts)
                return desiredSize;

            var layout = WpfTitleBarRules.Compute(availableSize.Width, parts);
            // A capped slot or a mark whose room changed has stale desired sizes, so the base
            // measure runs a second time. The layout is not computed again from those new sizes.
            if (Limit(layout))
                desiredSize = base.MeasureOverride(availableSize);
            CurrentParts = parts;
            CurrentLayout = layout;
            PlaceTitle(layout);
            return desiredSize;
        }
        finally
        {
            _measuring = false;
        }
    }

    // Every part is read off its own measurement. Null until the
    // template parts are there to read.
    private WpfTitleBarRules.Parts? ReadParts()
    {
        if (_captionButtons is null || _icon is null)
            return null;

        var buttonsWidth = _captionButtons.IsVisible ? _captionButtons.DesiredSize.Width : 0;
        // Buttons docked left count with the icon on the left side. Otherwise they take the right
        // side. For example, an icon of 20 plus buttons of 138 docked left gives 158 on the left
        // and 0 on the right.
        var buttonsLeft = DockPanel.GetDock(_captionButtons) == Dock.Left;
        var iconWidth = _icon.IsVisible ? _icon.DesiredSize.Width : 0;

        var leftWidth = LeftContent is TitleBarSlot slot
            ? slot.NaturalWidth
            : LeftContent is Control left ? left.DesiredSize.Width : 0;

        double rightWidth;
        if (RightContent is TitleBarAccountMark mark)
        {
            // A hidden mark keeps the width it last measured.
            if (mark.IsVisible)
                _markWidth = mark.DesiredSize.Width;
            // A mark that is not wanted adds no width, so the layout never reserves room for it. A
            // wanted mark that is hidden for lack of room still counts its last measured width.
            // That lets the layout see when room comes back.
            rightWidth = mark.IsWanted ? _markWidth : 0;
        }
        else
        {
            rightWidth = RightContent is Control right ? right.DesiredSize.Width : 0;
        }

        var title = TitleText;
        var titleWidth = title is not null
            ? title.TextLayout.WidthIncludingTrailingWhitespace + title.Padding.Left + title.Padding.Right
            : 0;

        return new WpfTitleBarRules.Parts(
            iconWidth + (buttonsLeft ? buttonsWidth : 0),
            buttonsLeft ? 0 : buttonsWidth,
            leftWidth,
            titleWidth,
            rightWidth,
            IconShown: iconWidth > 0);
    }

    // Caps the left slot at the layout's width when the parts overflow,
    // and tells the account mark whether it has room. True where
    // anything changed and the parts need measuring again.
    private bool Limit(WpfTitleBarRules.Layout layout)
    {
        var changed = false;

        if (LeftContent is TitleBarSlot slot)
        {
            // Without overflow the cap is lifted. For example, with a left width of 120 the slot
            // is held to 120 only while the parts overflow.
            var max = layout.Overflows ? layout.LeftWidth : double.PositiveInfinity;
            if (!slot.MaxWidth.Equals(max))
            {
                if (double.IsPositiveInfinity(max))
                    slot.ClearValue(MaxWidthProperty);
                else
                    slot.MaxWidth = max;
                Remeasure(slot);
                changed = true;
            }
        }

        if (RightContent is TitleBarAccountMark mark
            && (_markWidth > 0 || !mark.IsWanted)
            && mark.HasRoom != (!mark.IsWanted || layout.RightShown))
        {
            mark.HasRoom = !mark.IsWanted || layout.RightShown;
            Remeasure(mark);
            changed = true;
        }

        return changed;
    }

    // Invalidates the measure of the part and of every parent up to
    // the title bar.
    private void Remeasure(Control part)
    {
        // The walk stops at this bar, so invalidating never reaches the bar's own measure and its
        // parents. This pass is already running there.
        for (Visual? control = part; control is not null && !ReferenceEquals(control, this); control = control.GetVisualParent())
            (control as Layoutable)?.InvalidateMeasure();
    }

    // The title at the layout's column, or at its own centred
    // placement. Applied only where it differs from the one in place:
    // writing values again would invalidate the measure this pass is
    // answering.
    private void PlaceTitle(WpfTitleBarRules.Layout layout)
    {
        if (TitleText is not { } title)
            return;

        var placement = layout.HeaderCentred
            ? _centredTitle
            : new TitlePlacement(
                HorizontalAlignment.Left,
                new Thickness(Margin.Left + layout.HeaderX, 0, 0, 0),
                layout.HeaderWidth,
                0,
                TextAlignment.Left,
                ClipToBounds: true);

        // The record compares all six values. An equal placement writes nothing, because each
        // write to the title would fire TitleChanged and invalidate the layout again.
        if (_placedTitle == placement)
            return;
        _placedTitle = placement;
        placement.ApplyTo(title);
    }

    // The title element's placing inputs, kept together.
    private readonly record struct TitlePlacement(
        HorizontalAlignment Alignment,
        Thickness Margin,
        double Width,
        double MinWidth,
        TextAlignment TextAlignment,
        bool ClipToBounds)
    {
        internal static TitlePlacement Of(TextBlock title) => new(
            title.HorizontalAlignment,
            title.Margin,
            title.Width,
            title.MinWidth,
            title.TextAlignment,
            title.ClipToBounds);

        internal void ApplyTo(TextBlock title)
        {
            title.HorizontalAlignment = Alignment;
            title.Margin = Margin;
            title.Width = Width;
            title.MinWidth = MinWidth;
            title.TextAlignment = TextAlignment;
            title.ClipToBounds = ClipToBounds;
        }
    }
}
