/*
 * Defines the settings kept for each sender workspace entry and the outcome of loading a set of
 * them. Properties left unset at construction take the defaults shown, such as CR and LF both on.
 */
namespace PELRELOR.ViewModel.ToolWindowViewModel;

public sealed record SenderWorkspaceEntry
{
    /// <summary>
    /// Empty-string defaults keep text properties non-null even when a source omits them.
    /// </summary>
    public string SerializationId { get; init; } = string.Empty;
    public string DefaultSlot { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public string OriginalTitle { get; init; } = string.Empty;
    public string UserTitle { get; init; } = string.Empty;
    public string Data { get; init; } = string.Empty;
    public bool HexMode { get; init; }
    public bool SendWithCR { get; init; } = true;
    public bool SendWithLF { get; init; } = true;
    public bool IsUppercase { get; init; } = true;
    public IntegrityOption IntegrityOption { get; init; } = IntegrityOption.CRC16_Classic;
    public bool ShowTip { get; init; } = true;
    public bool SmokeEffect { get; init; }
    public bool WordHighlight { get; init; } = true;
    public bool IsOpen { get; init; } = true;
    public bool AppendIntegrity { get; init; }
    public bool ReverseIntegrityBytes { get; init; }
    public int RepeatCount { get; init; } = 10;
    public int IntervalMilliseconds { get; init; } = 1000;
    public string ScriptName { get; init; } = string.Empty;
    public string ScriptSource { get; init; } = string.Empty;
}

/// <summary>
/// Alongside the loaded entries, carries warnings gathered while loading plus flags for legacy
/// import and whether saving is allowed.
/// </summary>
public sealed record SenderWorkspaceLoadResult(
    IReadOnlyList<SenderWorkspaceEntry> Entries,
    IReadOnlyList<string> Warnings,
    bool ImportedLegacy,
    bool CanSave);
