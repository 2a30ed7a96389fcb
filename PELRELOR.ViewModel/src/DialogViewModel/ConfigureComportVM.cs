/*
 * A dialog view model that edits the line settings of one wrapped port. The constructor seeds
 * ComportProperty from that port. Ok builds a new settings object from ComportProperty, keeping
 * the port's own name, and validates it. It then applies it to the port, sends close and
 * config-changed messages, and notifies Applied subscribers. Any failure before notifying shows an
 * error dialog and skips Applied. RollBack and Cancel only request closing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.Properties;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PELRELOR.ViewModel.DialogViewModel;

public partial class ConfigureComportVM : ObservableObject
{
    private readonly COMPortVM _comport;

    #region Relay Commands

    [RelayCommand]
    private void Ok()
    {
        try
        {
            // A null ComportProperty throws here and is shown as an error dialog.
            var current = ComportProperty;
            var property = new COMPortProperty
            {
                PortName   = _comport.PortName,  // 現在埠名為單一真相來源，直接固化
                BaudRate   = current.BaudRate,
                DataBits   = current.DataBits,
                Parity     = current.Parity,
                StopBits   = current.StopBits,
                Handshake  = current.Handshake
            };

            // Data bits are accepted only from 5 to 8. DataBits 9 throws, is caught below, and
            // Applied is not raised.
            if (property.BaudRate <= 0
                || property.DataBits is < 5 or > 8
                || !Enum.IsDefined(property.Parity)
                || !Enum.IsDefined(property.StopBits)
                || !Enum.IsDefined(property.Handshake))
            {
                throw new ArgumentException(Resource.InvalidSerialSettings);
            }

            // The settings are applied before either message is sent, so a failure here sends no
            // close or change message.
            _comport.SetCOMPortProperty(property);
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
            WeakReferenceMessenger.Default.Send(new COMPortConfigChangedMessage(property));
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ex));
            return;
        }

        // This call sits outside the try, so exceptions from reporting failures propagate to the
        // command's caller.
        NotifyApplied();
    }

    /// <summary>
    /// Closes the view without applying anything, exactly as Cancel does.
    /// </summary>
    [RelayCommand] private void RollBack()
    {
        WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
    }

    [RelayCommand] private void Cancel()
    {
        WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
    }

    #endregion

    public ConfigureComportVM(COMPortVM comport)
    {
        _comport = comport;
        // Assigning the backing field directly raises no PropertyChanged during construction.
        _comportProperty = _comport.GetCOMPortProperty();
    }

    private void NotifyApplied()
    {
        EventHandler? handlers = Applied;
        if (handlers is null)
        {
            return;
        }

        List<Exception>? notifyFailures = null;
        // Each handler is called separately, so one that throws does not stop later ones, and its
        // exception is collected.
        foreach (EventHandler handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                (notifyFailures ??= []).Add(ex);
            }
        }

        if (notifyFailures is not null)
        {
            var aggregate = new AggregateException(
                Resource.SerialSettingsAppliedNotifyFailed,
                notifyFailures);

            try
            {
                WeakReferenceMessenger.Default.Send(new ShowDialogMessage(aggregate));
            }
            catch (Exception messageFailure)
            {
                // If the report itself fails, that failure joins the list and everything is thrown
                // together out of Ok.
                notifyFailures.Add(messageFailure);
                throw new AggregateException(
                    Resource.SerialSettingsAppliedReportFailed,
                    notifyFailures);
            }
        }
    }

    public event EventHandler? Applied;

    #region Observable Properties

    [ObservableProperty] private COMPortProperty _comportProperty;

    /// <summary>
    /// 是否顯示屬性選項板
    /// </summary>
    [ObservableProperty] private bool _isPopupOpen;

    #endregion
}
