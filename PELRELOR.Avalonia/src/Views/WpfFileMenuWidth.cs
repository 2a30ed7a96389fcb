/*
 * Keeps a menu item's popup frame at a minimum width and shifts the popup so the visible bordered
 * frame sits just below the owning item. The constructor fixes the row height of the item's direct
 * child menu items and subscribes to the owner. When the template is applied, the popup is handed
 * over; the popup's child becomes the root, and the innermost bordered element below that child
 * becomes the frame. Each level unhooks and rehooks the level beneath it when its object changes.
 * Most change events lead to ApplyWidth, and two flags stop its own property writes from starting
 * the pass again.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Applies WPF's original visible frame width and placement to the file-menu popup frame,
/// without changing the submenu headers.
/// </summary>
internal sealed class WpfFileMenuWidth : IDisposable
{
    /// <summary>
    /// Lower bound for the frame's MinWidth; Math.Max keeps any larger width that is already set.
    /// </summary>
    internal const double OriginalVisibleFrameWidth = 202.4;
    /// <summary>
    /// Top of the placement rectangle relative to the owner, which moves the popup's anchor edge up
    /// by one unit.
    /// </summary>
    internal const double OriginalVisibleVerticalOffset = -1;
    private readonly MenuItem _owner;
    private Popup? _popup;
    private Control? _root;
    private Border? _frame;
    private bool _disposed;
    /// <summary>
    /// True while this class writes popup placement properties, so PopupChanged ignores the change
    /// notifications those writes raise.
    /// </summary>
    private bool _updatingPlacement;
    /// <summary>
    /// Guards ApplyWidth against re-entry, because its MinWidth and offset writes raise bounds and
    /// property events that lead back into it.
    /// </summary>
    private bool _applyingWidth;

    internal WpfFileMenuWidth(MenuItem owner)
    {
        _owner = owner;
        // Only direct MenuItem children are adjusted; other item types and nested submenu items
        // are skipped.
        foreach (MenuItem item in owner.Items.OfType<MenuItem>())
        {
            // WPF's row box is 26px high; layout rounding stays off so that
            // fractional offsets are kept.
            item.SetCurrentValue(Layoutable.MinHeightProperty, Math.Max(item.MinHeight, 26));
            item.SetCurrentValue(Layoutable.UseLayoutRoundingProperty, false);
        }

        // These handlers keep this instance reachable from the owner until Dispose removes them.
        owner.TemplateApplied += TemplateApplied;
        owner.AttachedToVisualTree += OwnerAttached;
        owner.DetachedFromVisualTree += OwnerDetached;
        owner.PropertyChanged += OwnerChanged;
    }

    private void TemplateApplied(object? sender, TemplateAppliedEventArgs args)
        => SetPopup(args.NameScope.Find<Popup>("PART_Popup"));

    private void SetPopup(Popup? popup)
    {
        // Stops a repeated template application from subscribing to the same popup twice.
        if (ReferenceEquals(_popup, popup))
        {
            return;
        }
        if (_popup is not null)
        {
            _popup.Opened -= PopupOpened;
            _popup.PropertyChanged -= PopupChanged;
        }

        // The old popup's root and frame are released before the new popup is stored.
        SetRoot(null);
        _popup = popup;
        // After Dispose, or when no popup is given, the instance stays unhooked.
        if (_disposed || popup is null)
        {
            return;
        }

        popup.Opened += PopupOpened;
        popup.PropertyChanged += PopupChanged;
        SetRoot(popup.Child);
        ApplyWidth();
    }

    private void PopupChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (!ReferenceEquals(sender, _popup))
        {
            return;
        }
        // A new child replaces the root (and clears the frame), so both must be found again.
        if (args.Property == Popup.ChildProperty)
        {
            SetRoot(_popup?.Child);
            ApplyWidth();
        }
        else if (!_updatingPlacement &&
                 (args.Property == Layoutable.MarginProperty ||
                  args.Property == Popup.HorizontalOffsetProperty ||
                  args.Property == Popup.VerticalOffsetProperty))
        {
            ApplyWidth();
        }
    }

    private void OwnerChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == Visual.BoundsProperty)
        {
            ApplyWidth();
        }
    }

    private void SetRoot(Control? root)
    {
        if (ReferenceEquals(_root, root))
        {
            return;
        }
        if (_root is not null)
        {
            _root.Loaded -= RootLoaded;
            _root.PropertyChanged -= RootChanged;
        }
        SetFrame(null);
        _root = root;
        // The frame is not set here; ApplyWidth finds it once the popup content exists.
        if (!_disposed && root is not null)
        {
            root.Loaded += RootLoaded;
            root.PropertyChanged += RootChanged;
        }
    }

    private void RootChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == Layoutable.MarginProperty ||
            args.Property == Visual.BoundsProperty)
        {
            ApplyWidth();
        }
    }

    private void SetFrame(Border? frame)
    {
        if (ReferenceEquals(_frame, frame))
        {
            return;
        }
        if (_frame is not null)
        {
            _frame.PropertyChanged -= FrameChanged;
        }
        _frame = frame;
        if (!_disposed && frame is not null)
        {
            frame.PropertyChanged += FrameChanged;
        }
    }

    private void FrameChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == Visual.BoundsProperty)
        {
            ApplyWidth();
        }
    }

    private void RootLoaded(object? sender, RoutedEventArgs args)
        => ApplyWidth();

    private void PopupOpened(object? sender, EventArgs args)
        => ApplyWidth();

    private void ApplyWidth()
    {
        // Nothing is measured while the owner is detached, because placement uses the owner's
        // bounds.
        if (_disposed || _applyingWidth || !_owner.IsAttachedToVisualTree() ||
            _popup is not { } popup)
        {
            return;
        }

        _applyingWidth = true;
        try
        {
            // Placement runs first; the frame search, minimum width and offsets follow in that
            // order.
            ApplyPlacement(popup);
            Border? frame = FindVisibleFrame(popup);
            // Subscribing to the frame found here lets later changes to its size rerun this pass.
            SetFrame(frame);
            if (frame is null)
            {
                return;
            }

            frame.SetCurrentValue(Layoutable.MinWidthProperty, Math.Max(frame.MinWidth, OriginalVisibleFrameWidth));
            // Keep the compensating offsets fractional.
            frame.SetCurrentValue(Layoutable.UseLayoutRoundingProperty, false);
            // The offset is measured after MinWidth is set, though the new width may only appear
            // in bounds after the next layout.
            ApplyFrameOffset(popup, frame);
        }
        finally
        {
            _applyingWidth = false;
        }
    }

    private void ApplyPlacement(Popup popup)
    {
        if (_updatingPlacement)
        {
            return;
        }
        _updatingPlacement = true;
        try
        {
            // The margin is reset to zero so that only PlacementRect and the offsets position the
            // popup.
            popup.SetCurrentValue(Layoutable.MarginProperty, default(Thickness));
            // Example: an owner of 60 by 22 gives (0, -1, 60, 22), so the bottom edge used for
            // placement is at 21 instead of 22.
            Rect desired = new(0, OriginalVisibleVerticalOffset, _owner.Bounds.Width, _owner.Bounds.Height);
            // The value is written only when it differs, which avoids a property change and
            // another layout pass.
            if (popup.PlacementRect != desired)
            {
                popup.SetCurrentValue(Popup.PlacementRectProperty, desired);
            }
        }
        finally
        {
            _updatingPlacement = false;
        }
    }

    private void ApplyFrameOffset(Popup popup, Border frame)
    {
        // Measure the visible frame relative to its popup host and compensate
        // through HorizontalOffset/VerticalOffset.
        if (!popup.IsOpen ||
            _root is not { } root ||
            !frame.IsAttachedToVisualTree() ||
            !root.IsAttachedToVisualTree() ||
            frame.Bounds.Width <= 0 || frame.Bounds.Height <= 0 ||
            popup.Placement != PlacementMode.BottomEdgeAlignedLeft ||
            _owner.FlowDirection != FlowDirection.LeftToRight)
        {
            return;
        }

        Visual? translationRoot = null;
        if (popup.IsUsingOverlayLayer)
        {
            // Select only the overlay that is both the current Popup's child
            // host and the holder of the root content.
            translationRoot = root.GetVisualAncestors()
                .Take(12)
                .OfType<OverlayPopupHost>()
                .FirstOrDefault(candidate => ReferenceEquals(candidate.Parent, popup) &&
                                            ReferenceEquals(candidate.Content, root));
        }
        else if (TopLevel.GetTopLevel(frame) is PopupRoot { Parent: Popup host } attachedRoot &&
                 ReferenceEquals(host, popup) &&
                 ReferenceEquals(attachedRoot.Content, root) &&
                 ReferenceEquals(attachedRoot, TopLevel.GetTopLevel(root)))
        {
            translationRoot = attachedRoot;
        }
        // TranslatePoint returns null when the frame and the host share no visual ancestor, and in
        // that case nothing is written.
        if (translationRoot is null ||
            frame.TranslatePoint(new Point(), translationRoot) is not { } framePosition)
        {
            return;
        }

        // Example: a root margin of 4 with the frame measured at x 9 gives a HorizontalOffset of
        // -5, which moves the frame's left edge to where the root's margin starts.
        double horizontal = root.Margin.Left - framePosition.X;
        double vertical = root.Margin.Top - framePosition.Y;
        // Bounds that are NaN or infinite would produce unusable offsets, so such values are
        // dropped.
        if (!double.IsFinite(horizontal) || !double.IsFinite(vertical))
        {
            return;
        }

        // Set so that PopupChanged ignores the offset changes written below.
        _updatingPlacement = true;
        try
        {
            if (popup.HorizontalOffset != horizontal)
            {
                popup.SetCurrentValue(Popup.HorizontalOffsetProperty, horizontal);
            }
            if (popup.VerticalOffset != vertical)
            {
                popup.SetCurrentValue(Popup.VerticalOffsetProperty, vertical);
            }
        }
        finally
        {
            _updatingPlacement = false;
        }
    }

    internal static Border? FindVisibleFrame(Popup popup)
    {
        if (popup.Child is not { } child)
        {
            return null;
        }

        // Chromed popups start the search at their chrome child.
        Visual? source = popup is ActiproSoftware.UI.Avalonia.Controls.Primitives.ChromedPopup chromed
            ? chromed.ChromeChild
            : child;

        // Take the innermost bordered element on the way up to the popup child.
        Border? bordered = null;
        // The walk goes upward for at most 16 steps and returns a frame only if it reaches the
        // popup's child.
        for (int i = 0; source is not null && i < 16;
             i++, source = source.GetVisualParent())
        {
            // ??= keeps the first Border found with a non-zero BorderThickness, which is the
            // innermost one; a Border with default thickness is passed over.
            bordered ??= source as Border is { BorderThickness: var border } &&
                         border != default ? source as Border : null;
            if (ReferenceEquals(source, child))
            {
                return bordered;
            }
        }
        // If the walk ends or runs out of steps without meeting the child, no frame is returned,
        // even when a Border was found.
        return null;
    }

    private void OwnerDetached(object? sender, VisualTreeAttachmentEventArgs args)
        => SetRoot(null);

    private void OwnerAttached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        if (_disposed)
        {
            return;
        }
        // The root is attached again from the current popup child, because detaching cleared it.
        SetRoot(_popup?.Child);
        ApplyWidth();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _owner.TemplateApplied -= TemplateApplied;
        _owner.AttachedToVisualTree -= OwnerAttached;
        _owner.DetachedFromVisualTree -= OwnerDetached;
        _owner.PropertyChanged -= OwnerChanged;
        // After the flag is set, SetPopup(null) unsubscribes the popup and releases the root and
        // frame without hooking anything new.
        SetPopup(null);
    }
}
