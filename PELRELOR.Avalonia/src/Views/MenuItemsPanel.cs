using Avalonia.Controls;
using Avalonia.Input;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Items panel of a menu whose keyboard navigation steps over items that cannot take focus.
/// </summary>
internal class MenuItemsPanel : StackPanel
{
    /// <summary>Hidden and disabled items are passed over; subclasses may refuse more.</summary>
    protected virtual bool CanTakeFocus(Control item) => item.IsVisible && item.IsEffectivelyEnabled;

    /// <inheritdoc />
    protected override IInputElement? GetControlInDirection(NavigationDirection direction, Control? from)
    {
        // First and Last land on an end item; from there the search goes on inward, one item at a
        // time, and gives up after a full pass.
        var step = direction switch
        {
            NavigationDirection.First => NavigationDirection.Next,
            NavigationDirection.Last => NavigationDirection.Previous,
            _ => direction
        };
        var candidate = base.GetControlInDirection(direction, from) as Control;
        for (var tries = 0; candidate is not null && !CanTakeFocus(candidate) && tries < Children.Count; tries++)
            candidate = base.GetControlInDirection(step, candidate) as Control;
        return candidate is not null && CanTakeFocus(candidate) ? candidate : null;
    }
}
