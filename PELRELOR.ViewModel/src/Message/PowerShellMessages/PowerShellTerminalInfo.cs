/*
 * Holds one terminal's title, readiness and marker state as freely settable properties.
 */
namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 터미널 정보
public class PowerShellTerminalInfo
{
    public string? Title { get; set; }
    public bool IsReady { get; set; }
    public bool IsMarkerInitialized { get; set; }
    public string? Marker { get; set; }
}
