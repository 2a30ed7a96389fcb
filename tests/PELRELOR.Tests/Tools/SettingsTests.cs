using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel.DialogViewModel;

namespace PELRELOR.Tests.Tools;

/// <summary>
/// Option ▸ Settings: the settings page's draft applied through CustomizingVM, kept in the
/// app's data folder across a restart.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<CustomizingVM> StartAsync()
    {
        var settings = new CustomizingVM(_host.Configuration, null!);
        await settings.EnsureLoadedAsync();
        return settings;
    }

    [Fact]
    public async Task AppliedSettingsSurviveARestart()
    {
        var settings = await StartAsync();
        var applied = 0;
        // Counted to check Applied fires once per apply.
        settings.Applied += (_, _) => applied++;
        var draft = settings.CreateSettingsSnapshot();
        (draft.EchoSentData, draft.DefaultFollowOutput, draft.DisplayTimeInfo) = (false, false, false);
        (draft.TimeFormat, draft.TranscriptFontSize) = ("yyyy-MM-dd HH:mm:ss", 16);
        (draft.IsForegroundUseDefault, draft.Foreground) = (false, "#123456");

        await settings.ApplyAndSaveAsync(draft);
        Assert.Equal(1, applied);

        // A fresh CustomizingVM reads the saved settings, standing in for a restart.
        var restarted = await StartAsync();
        Assert.Equal((false, false, false, "yyyy-MM-dd HH:mm:ss", 16d),
            (restarted.EchoSentData, restarted.DefaultFollowOutput, restarted.DisplayTimeInfo, restarted.TimeFormat, restarted.GetTranscriptFontSize(false)));
        // #123456 gains an opaque alpha byte: 0xFF123456.
        Assert.Equal(0xFF123456u, restarted.GetEditorForegroundArgb());
    }

    [Fact]
    public async Task InvalidDraftIsRefusedAndTheSavedSettingsKept()
    {
        var settings = await StartAsync();
        var draft = settings.CreateSettingsSnapshot();
        draft.EchoSentData = false;
        // EchoSentData is saved as false first, so a change back to true would show.
        await settings.ApplyAndSaveAsync(draft);

        draft.EchoSentData = true;
        // 99 is outside the accepted font sizes.
        draft.TranscriptFontSize = 99;
        // Refused before anything is queued, as the settings page expects.
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = settings.ApplyAndSaveAsync(draft); });

        // The refused draft changed nothing, either in memory or in the saved settings.
        Assert.False(settings.EchoSentData);
        Assert.False((await StartAsync()).EchoSentData);
    }
}
