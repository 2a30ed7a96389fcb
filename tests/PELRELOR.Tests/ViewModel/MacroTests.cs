using System.Drawing;
using PELRELOR.ViewModel.DialogViewModel;

namespace PELRELOR.Tests.ViewModel;

/// <summary>
/// Auto-response macros as the macro settings store them; TcpSessionTests has a connection
/// document answer them.
/// </summary>
public sealed class MacroTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task SavedMacrosComeBackWithTheirColour()
    {
        var macros = new MacroDlgVM(_host.Configuration, _host);
        await macros.EnsureLoadedAsync();
        // Edits go into a draft, and SaveDraftAsync stores it.
        var draft = macros.CreateDraft();
        draft.MacroList.Add(new MacroItem
        {
            Name = "ok", MonitoringText = "OK", ToSendTextOnFound = "AT", AddNewLine = false,
            FoundTextForeground = Color.FromArgb(0x12, 0x34, 0x56), UseDefaultMonitoringFG = false
        });
        await macros.SaveDraftAsync(draft);

        // A fresh instance over the same configuration, so the macro can only come from the saved
        // settings.
        var reloaded = new MacroDlgVM(_host.Configuration, _host);
        await reloaded.EnsureLoadedAsync();

        var macro = Assert.Single(reloaded.MacroList);
        Assert.Equal(("ok", "OK", "AT", false, false), (macro.Name, macro.MonitoringText, macro.ToSendTextOnFound, macro.AddNewLine, macro.UseDefaultMonitoringFG));
        // Compared by ARGB value, because System.Drawing.Color equality also compares the name and
        // kind of colour.
        Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), macro.FoundTextForeground.ToArgb());
    }
}
