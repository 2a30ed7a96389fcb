/*
 * Base for every docking-layout item, exposing its state as change-notifying properties generated
 * from the attributed fields. Identity rests on SerializationId alone, since Equals, GetHashCode,
 * == and != all compare it. Two distinct instances with the same id therefore count as one item,
 * for example for list Remove or Contains.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PELRELOR.ViewModel;

/// <summary>
/// Base model of all types that will be eventually shown within the docking layout.
/// </summary>
public abstract partial class DockingItemViewModelBase : ObservableObject
{
    #region Notifier Property

    [ObservableProperty]
    private string description;

    [ObservableProperty]
    private bool isActive;

    public abstract bool IsTool { get; }

    [ObservableProperty]
    private bool isFloating;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    public bool isSelected;

    [ObservableProperty]
    private string serializationId;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string windowGroupName;

    #endregion

    public override bool Equals(object? obj)
    {
        return obj is DockingItemViewModelBase vm && SerializationId == vm.SerializationId;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(SerializationId);
    }

    public static bool operator ==(DockingItemViewModelBase left, DockingItemViewModelBase right)
    {
        // Goes through the default comparer, so a null on either side is handled without calling
        // Equals on null.
        return EqualityComparer<DockingItemViewModelBase>.Default.Equals(left, right);
    }

    public static bool operator !=(DockingItemViewModelBase left, DockingItemViewModelBase right)
    {
        return !(left == right);
    }
}
