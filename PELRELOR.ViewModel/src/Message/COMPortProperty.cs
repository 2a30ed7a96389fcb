/*
 * Holds a detached, editable copy of serial-port settings; each setting raises change
 * notifications, and the Display attributes give property grids their labels and order.
 * COMPortVM.GetCOMPortProperty fills one from a live port, and SetCOMPortProperty copies it back.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

public partial class COMPortProperty : ObservableObject
{
    /// <summary>
    /// Baud rate is the one setting written by hand over this field, so its Range and description
    /// attributes sit directly on the property.
    /// </summary>
    private int _baudRate = 115200;

    [ObservableProperty]
    [Display(Order = 3, Name = nameof(Resource.Parity), ResourceType = typeof(Resource))]
    private Parity _parity;

    [ObservableProperty]
    [Display(Order = 4, Name = nameof(Resource.DataBits), ResourceType = typeof(Resource))]
    private int _dataBits = 8;

    [ObservableProperty]
    [Display(Order = 5, Name = nameof(Resource.StopBits), ResourceType = typeof(Resource))]
    private NewStopBits _stopBits = NewStopBits.One;

    [ObservableProperty]
    [Display(Order = 6, Name = nameof(Resource.FlowControl), ResourceType = typeof(Resource))]
    private Handshake _handshake;

    /// <summary>
    /// Plain auto-property with no change notification, shown read-only.
    /// </summary>
    [Display(Order = 1, Name = nameof(Resource.Port), ResourceType = typeof(Resource))]
    [ReadOnly(true)]
    public string PortName { get; set; } = string.Empty;

    /// <summary>
    /// Range is metadata only: SetProperty stores any int and raises change only when the value
    /// differs.
    /// </summary>
    [Range(110, 256000)]
    [Display(
        Order = 2,
        Name = nameof(Resource.BaudRate),
        Description = nameof(Resource.BaudRateDescription),
        ResourceType = typeof(Resource))]
    [LocalizedDescription(
        nameof(Resource.BaudRateDescription),
        typeof(Resource))]
    public int BaudRate
    {
        get => _baudRate;
        set => SetProperty(ref _baudRate, value);
    }
}
