using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Runtime.CompilerServices;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The clipping frame of one title bar menu.
/// </summary>
/// <remarks>
/// The slot clips its content to its bounds and records the width the content would take with
/// unlimited room (<see cref="NaturalWidth"/>). Items that do not fit are marked as cut off: a
/// cut off item loses focusability, an open menu on it is closed and keyboard focus is moved
/// away from it.
/// </remarks>
internal sealed partial class TitleBarSlot : Decorator
{
    /// <summary>
    /// Whether the item is out of room and must read as invisible.
    /// </summary>
    /// <remarks>
    /// Attached on the item, not on the slot.
    /// </remarks>
    internal static readonly AttachedProperty<bool> IsCutOffProperty =
        AvaloniaProperty.RegisterAttached<TitleBarSlot, Control, bool>("IsCutOff");

    /// <summary>
    /// Slack for pixel rounding.
    /// </summary>
    private const double Tolerance = 0.01;

    /// <summary>
    /// The <c>Focusable = false</c> override each cut off item holds, so that it can be removed
    /// again once the item fits.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, IDisposable> NotFocusable = [];

    private Rect? _clip;

    static TitleBarSlot()
    {
        // One class handler for every control, so cut off state takes effect wherever it is set.
        IsCutOffProperty.Changed.AddClassHandler<Control>(CutOffChanged);
    }

    public TitleBarSlot()
    {
        // The clip keeps partly fitting items from drawing outside the slot.
        ClipToBounds = true;
    }

    internal static bool GetIsCutOff(Control item) => item.GetValue(IsCutOffProperty);

    internal double NaturalWidth { get; private set; }

    internal event EventHandler? NaturalWidthChanged;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Measure against infinity to find out how wide the content wants to be.
        var desired = base.MeasureOverride(availableSize.WithWidth(double.PositiveInfinity));

        // Remember what the content wanted, independent of the space it actually gets.
        if (desired.Width != NaturalWidth)
        {
            // Raised only on a real change, so listeners relayout only when the content's wanted
            // width moves.
            NaturalWidth = desired.Width;
            NaturalWidthChanged?.Invoke(this, EventArgs.Empty);
        }

        return desired;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = base.ArrangeOverride(finalSize);
        // Runs after arranging so the cut off state follows the bounds just assigned.
        ShowWholeItems(result);

        return result;
    }

    /// <summary>
    /// Applies or removes the consequences of an item being cut off.
    /// </summary>
    private static void CutOffChanged(Control item, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.GetNewValue<bool>())
        {
            // A cut off item must not take keyboard focus.
            if (!NotFocusable.TryGetValue(item, out _) && item.SetValue(InputElement.FocusableProperty, false, BindingPriority.Animation) is { } focus)
            {
                // Stored only when no override is held yet, so a repeated true does not stack a
                // second one.
                NotFocusable.Add(item, focus);
            }

            // An item that is open, selected or holds keyboard focus while being cut off must give that up.
            if (item is MenuItem { IsSubMenuOpen: true } or MenuItem { IsSelected: true } || item.IsKeyboardFocusWithin)
            {
                // Posted rather than done here because this runs inside a property change, often
                // during arrange.
                Dispatcher.UIThread.Post(() => LeaveHidden(item));
            }
        }
        else if (NotFocusable.TryGetValue(item, out var focus))
        {
            NotFocusable.Remove(item);
            // Disposing the override restores whatever focusability the item had before.
            focus.Dispose();
        }

        (item.GetVisualParent() as TitleBarMenuPanel)?.CutOffChanged();
    }

    /// <summary>
    /// Moves input off an item that is still cut off: closes the open menu and clears keyboard focus.
    /// </summary>
    private static void LeaveHidden(Control item)
    {
        // The item may fit again by the time the posted call runs; then it keeps its menu and
        // focus.
        if (!GetIsCutOff(item))
        {
            return;
        }

        if (item.FindAncestorOfType<MenuBase>()?.IsOpen == true)
        {
            item.FindAncestorOfType<MenuBase>()!.Close();
        }

        if (item.IsKeyboardFocusWithin)
        {
            // Clearing focus to null instead of moving it to a neighbour keeps a hidden item from
            // passing focus on.
            TopLevel.GetTopLevel(item)?.FocusManager?.Focus(null, NavigationMethod.Unspecified);
        }
    }
}
