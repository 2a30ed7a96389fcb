/*
 * Keeps a list of closed COM ports in step with port-list broadcasts, gathers a key file, a
 * firmware file and a hardware version, and opens a Nordic DFU test document on start. The
 * constructor subscribes to COMPortListMessage on the default weak-reference messenger. The view
 * fills the file paths through the two request callbacks. StartDfuTest checks the inputs, builds
 * the test view model and hands it to the document host.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.Collections;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Shared.Messages;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PELRELOR.ViewModel.DialogViewModel;

public partial class NordicDFUTestVM : ObservableObject
{
    public DeferrableObservableCollection<COMPortVM> UartPorts { get; } = [];
    /// <summary>
    /// Defaults to "52", so the hardware-version check in StartDfuTest passes unless the user
    /// clears the field.
    /// </summary>
    [ObservableProperty] public partial string HardwareVersion { get; set; } = "52";
    [ObservableProperty] public partial COMPortVM SelectedUart { get; set; } = null!;
    [ObservableProperty] public partial string PrivateKeyFilePath { get; set; } = string.Empty;
    [ObservableProperty] public partial string ApplicationFilePath { get; set; } = string.Empty;
    [ObservableProperty] public partial string SelectedNrfVersion { get; set; } = "nRF52832";

    public ObservableCollection<string> NrfVersions { get; } = new()
    {
        "nRF52832"
    };

    private readonly IServiceProvider serviceProvider;

    public NordicDFUTestVM(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        WeakReferenceMessenger.Default.Register<COMPortListMessage>(this, async (r, m) =>
        {
            try
            {
                // 새로 열 수 있는 COM 포트만 추가 (연결된 포트는 제외)
                var availablePorts = m.NowCOMList.Where(s => !s.IsPortOpen);
                foreach (var port in availablePorts)
                {
                    // Only ports not already present are added, so a repeated broadcast does not
                    // create duplicates.
                    if (!UartPorts.Contains(port))
                        UartPorts.Add(port);
                }

                // 시스템에서 사라진 포트 제거
                foreach (var port in UartPorts.Except(availablePorts).ToList())
                {
                    // Ports missing from the filtered set are removed, whether they vanished or
                    // are now open. For example, with COM3 and COM4 listed and a message holding a
                    // closed COM4 and an open COM5, COM3 is removed and COM5 is never added. The
                    // ToList copy lets the loop remove from UartPorts while iterating it.
                    UartPorts.Remove(port);
                }

                // 포트가 있으면 첫 번째 항목 선택
                if (UartPorts.Count > 0 && SelectedUart == null)
                {
                    // A port is chosen only while nothing is selected, so a later broadcast does
                    // not replace an existing choice.
                    SelectedUart = UartPorts[0];
                }
            }
            catch (Exception)
            {
                // 예외 발생 시 조용히 실패 - 다음 포트 변경 이벤트에서 재시도됨
            }
        });
    }

    /// <summary>
    /// The view sets these to open its file pickers; while they are unset, the load commands do
    /// nothing.
    /// </summary>
    public Action? RequestPrivateKeyFileDialog { get; set; }
    public Action? RequestApplicationFirmwareDialog { get; set; }

    [RelayCommand]
    private void LoadPrivateKey() => RequestPrivateKeyFileDialog?.Invoke();

    [RelayCommand]
    private void LoadApplicationFirmware() => RequestApplicationFirmwareDialog?.Invoke();

    [RelayCommand]
    private void StartDfuTest()
    {
        // The checks run in this order, and the first failing one sends its error dialog and
        // returns, so each click shows at most one message.
        if (string.IsNullOrEmpty(PrivateKeyFilePath))
        {
            WeakReferenceMessenger.Default.Send(new ShowDialogMessage(new Exception(Resource.SelectValidPrivateKey)));
            return;
        }
        
        if (string.IsNullOrEmpty(ApplicationFilePath))
        {
            WeakReferenceMessenger.Default.Send(new ShowDialogMessage(new Exception(Resource.SelectValidApplication)));
            return;
        }

        if (string.IsNullOrEmpty(HardwareVersion))
        {
            WeakReferenceMessenger.Default.Send(new ShowDialogMessage(new Exception(Resource.EnterHardwareVer)));
            return;
        }

        if (SelectedUart == null)
        {
            WeakReferenceMessenger.Default.Send(new ShowDialogMessage(new Exception(Resource.SelectUARTPort)));
            return;
        }

        var testParameters = new NordicTestParameters(PrivateKeyFilePath, ApplicationFilePath, HardwareVersion);
        // testParameters and SelectedUart are passed as explicit arguments; any other constructor
        // parameters are resolved from serviceProvider.
        var testVM = ActivatorUtilities.CreateInstance<NordicTestVM>(serviceProvider, testParameters, SelectedUart);

        // The new document and its OperateAsync delegate are announced before the close request
        // for this dialog is sent.
        WeakReferenceMessenger.Default.Send(new DocumentStateChangedMessage(testVM, true, testVM.OperateAsync));
        WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
    }
}
