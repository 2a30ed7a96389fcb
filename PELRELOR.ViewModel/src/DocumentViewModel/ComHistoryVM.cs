/*
 * Receives data from the serial port held by the base document and passes each non-empty read to
 * the base byte counter and display. CommAsync loops until a read throws
 * InvalidOperationException. I/O errors and any other read errors are stored in ExceptionMessage
 * and retried after a 5 ms pause, so one failed read does not stop reception.
 */
namespace PELRELOR.ViewModel.DocumentViewModel;

using System.IO.Ports;
using System.Net.Sockets;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Model;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.DialogViewModel;
using Lantevel.Client;

/// <summary>
/// History와 구분할 수 있도록 DebuggerDisplay를 상속하지 않습니다.
/// </summary>
public class ComHistoryVM : SerialPortCommDocumentVM
{
    public ComHistoryVM(COMPortVM comPort, AppData appData, CustomizingVM customizingVM, IApiService apiService, IDialogService dialogService, IAppAssets appAssets) : base(comPort, appData, customizingVM, apiService, dialogService, appAssets)
    {
    }

    // 수신 루프는 유지된 포트 구성으로 실제 포트만 다시 열 수 있어 제자리 복구를 지원합니다.
    public override bool ReconnectsInPlace => true;

    public TcpClient Tcp { get; } = new();

    public UdpClient Udp { get; } = new UdpClient();

    public ConnectionType ConnType { get; }

    protected override async Task CommAsync()
    {
        while (true)
        {
            byte[] data = [];
            try
            {
                // The 10 is passed to the helper as its timeout; an empty array means nothing
                // arrived within it.
                data = await SerialPortHelper.ReadWithTimeoutAsync(_mainCOMPort._serialPort, 10);
            }
            catch (IOException ex)
            {
                ExceptionMessage = ex.Message;
                await Task.Delay(5);
                continue;
            }
            catch (InvalidOperationException ex)
            {
                ExceptionMessage = ex.Message;
                break;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                await Task.Delay(5);
                continue;
            }

            // Waiting 1 ms on an empty read keeps the loop from spinning without pause.
            if (data.Length == 0) await Task.Delay(1);
            else
            {
                // Bytes are counted before display, so a display failure, which is swallowed
                // below, still leaves them in the total.
                IncrementTotalReceivedBytes(data.Length);
                try
                {
                    await DisplayDataAsync(data, DataProperty.Received);
                }
                catch
                {
                    // 무시
                }
            }
        }
    }
}
