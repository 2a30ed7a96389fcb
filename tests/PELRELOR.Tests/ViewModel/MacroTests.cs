using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.ViewModel;

/// <summary>
/// Auto-response macros (J12): stored by the macro settings and answered by a connection document.
/// </summary>
public sealed class MacroTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<MacroDlgVM> MacrosWithAsync(MacroItem macro)
    {
        var macros = new MacroDlgVM(_host.Configuration, _host);
        await macros.EnsureLoadedAsync();
        var draft = macros.CreateDraft();
        draft.MacroList.Add(macro);
        await macros.SaveDraftAsync(draft);
        return macros;
    }

    [Fact]
    public async Task MacroAnswersReceivedDataOnAConnection()
    {
        UiContextProvider.Initialize(_host);
        var macros = await MacrosWithAsync(new MacroItem { Name = "ping", MonitoringText = "PING", ToSendTextOnFound = "PONG" });
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        await using var connection = new LocalConnectionVM("127.0.0.1", port, _host.Configuration, _host,
            new CustomizingVM(_host.Configuration, null!), macros, _host);

        await connection.ConnectAsync();
        using var device = await listener.AcceptTcpClientAsync();
        var stream = device.GetStream();
        await stream.WriteAsync("boot\r\nPING\r\n"u8.ToArray());

        var reply = new byte[6];
        await stream.ReadExactlyAsync(reply).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("PONG\r\n", Encoding.ASCII.GetString(reply));
    }

    [Fact]
    public async Task SavedMacrosComeBackWithTheirColour()
    {
        await MacrosWithAsync(new MacroItem
        {
            Name = "ok", MonitoringText = "OK", ToSendTextOnFound = "AT", AddNewLine = false,
            FoundTextForeground = Color.FromArgb(0x12, 0x34, 0x56), UseDefaultMonitoringFG = false
        });

        var reloaded = new MacroDlgVM(_host.Configuration, _host);
        await reloaded.EnsureLoadedAsync();

        var macro = Assert.Single(reloaded.MacroList);
        Assert.Equal(("ok", "OK", "AT", false, false), (macro.Name, macro.MonitoringText, macro.ToSendTextOnFound, macro.AddNewLine, macro.UseDefaultMonitoringFG));
        Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), macro.FoundTextForeground.ToArgb());
    }
}
