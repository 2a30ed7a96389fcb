/*
 * A dialog view model that gathers serial line settings (baud rate, data bits, parity, stop bits,
 * handshake) and opens a chosen source port and target port with those same settings. The
 * constructor subscribes to COMPortListMessage through the weak messenger, and each message
 * resyncs two port lists to the broadcast list. Ok copies the settings onto both selected ports
 * and opens the source first, then the target. On success it raises PortAllOpened and then
 * requests closing the view. On any failure it raises PortErrorFired and sends an error dialog
 * message instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using System.Linq;
using NewStopBits = PELRELOR.ViewModel.ToolWindowViewModel.NewStopBits;

namespace PELRELOR.ViewModel.DialogViewModel;

/// <summary>
///     Enhance - Dialog ViewModel of enhanced comport
/// </summary>
public partial class COMPortStealVM : ObservableValidator
{
    /// <summary>
    /// Both lists are filled and pruned from the same messages, so they end up holding the same
    /// ports, but each one is exposed as its own list instance.
    /// </summary>
    private readonly List<COMPortVM> _allPorts = [];
    private readonly List<COMPortVM> _allPorts2 = [];

    /// <summary>
    /// Display Order places this first among the editable settings, and Range declares the accepted
    /// values as 110 to 256000.
    /// </summary>
    [ObservableProperty]
    [Display(Order = 2)]
    [Range(110, 256000)]
    [Category]
    private int _baudRate = 115200;

    [ObservableProperty]
    [Display(Order = 3)]
    [Range(5, 10)]
    private int _dataBits = 8;

    [ObservableProperty]
    [Display(Order = 4)]
    private Parity _parity;

    [ObservableProperty]
    [Display(Order = 5)]
    private NewStopBits stopBit = NewStopBits.One;

    [ObservableProperty]
    [Display(Order = 6)]
    private Handshake handshake;

    /// <summary>
    /// Hidden from the property grid. If either selection is null, the first assignment in Ok
    /// throws a NullReferenceException, which reaches the outer catch and is reported as an error.
    /// </summary>
    [ObservableProperty] [Browsable(false)] private COMPortVM selectedSourceCOMPort;
    [ObservableProperty] [Browsable(false)] private COMPortVM _selectedTargetCOMPort;

    /// <summary>
    ///     已被偷竊的Ports
    /// </summary>
    [Browsable(false)]
    public IList<COMPortVM> AllPorts => _allPorts;

    /// <summary>
    ///     所有搶佔者Ports
    /// </summary>
    [Browsable(false)]
    public IList<COMPortVM> AllPorts2 => _allPorts2;


    public COMPortStealVM()
    {
        // Each message is treated as the complete current port list.
        WeakReferenceMessenger.Default.Register<COMPortListMessage>(this, async (r, m) =>
        {
            // The port lists [A,B] with a message of [B,C] add C here, and the removal below drops
            // A, leaving [B,C].
            _allPorts.AddRange(m.NowCOMList.Except(_allPorts));
            _allPorts2.AddRange(m.NowCOMList.Except(_allPorts2));

            //不再或沒發布  從清單移除
            try
            {
                List<COMPortVM> pendingRemovals;
                // ToList takes a snapshot first, because Except is lazy and removing from the list
                // while it is being enumerated would throw.
                foreach (var comPorts in pendingRemovals = _allPorts.Except(m.NowCOMList).ToList())
                    _allPorts.Remove(comPorts);
                foreach (var comPorts in pendingRemovals = _allPorts2.Except(m.NowCOMList).ToList())
                    _allPorts2.Remove(comPorts);
            }
            catch (Exception ex) { }
        });
    }

    /// <summary>
    ///     開啟偷取埠
    /// </summary>
    public void Ok()
    {
        // Every setting is copied to both ports before either one opens, so both share identical
        // line settings. If the target fails to open, the source is closed again and the error
        // path runs.
        try
        {
            SelectedSourceCOMPort.BaudRate = BaudRate;
            SelectedSourceCOMPort.DataBits = DataBits;
            SelectedSourceCOMPort.Parity = Parity;
            SelectedSourceCOMPort.StopBit = StopBit;
            SelectedSourceCOMPort.Handshake = Handshake;
            SelectedTargetCOMPort.BaudRate = BaudRate;
            SelectedTargetCOMPort.DataBits = DataBits;
            SelectedTargetCOMPort.Parity = Parity;
            SelectedTargetCOMPort.StopBit = StopBit;
            SelectedTargetCOMPort.Handshake = Handshake;
            // If the source fails to open, the target is never touched and the outer catch reports
            // the exception.
            SelectedSourceCOMPort.Open();
            try
            {
                SelectedTargetCOMPort.Open();
            }
            catch
            {
                // The rethrow keeps the original exception, so the outer catch reports the
                // target's failure.
                SelectedSourceCOMPort.Close();
                throw;
            }

            // The event receives the source first and the target second.
            List<COMPortVM> opens = [SelectedSourceCOMPort, SelectedTargetCOMPort];
            PortAllOpened?.Invoke(this, opens);

            // The close request is sent only after both ports have opened, and no close request is
            // sent on failure.
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
        }
        catch (Exception e)
        {
            // The event fires before the error dialog message is sent.
            PortErrorFired?.Invoke(this, e);
            WeakReferenceMessenger.Default.Send(
                new ShowDialogMessage(ShowDialogMessage.DialogType.Error, e.Message, Resource.Error));
        }
    }

    /// <summary>
    /// 離開
    /// </summary>
    public void Cancel() => WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));

    /// <summary>
    ///     成功開啟線程觸發
    /// </summary>
    [Browsable(false)]
    public event EventHandler<IEnumerable<COMPortVM>> PortAllOpened;
    [Browsable(false)]
    public event EventHandler<Exception> PortErrorFired;
}
