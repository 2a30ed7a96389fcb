using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.Control;

/// <summary>
/// 포트 ViewModel/스냅샷/연결/송신/해제와 원격 제어 세션을 제어 서버에 넘기기 위해
/// CRMT에서 만드는 세션 한 줄.
/// </summary>
public sealed record PelrelorControlSession(
    PortVM PortVM,
    bool IsSelected,
    Func<bool, string> ReadSnapshot,
    Func<bool> IsConnected,
    Func<byte[], Task> SendAsync,
    Func<Task> DisconnectAsync,
    // 호스트의 모니터링 자동화 검사기. 없으면 null.
    IPelrelorMonitorSession? Monitor = null,
    // co 원격 제어 trace(공유). 없으면 null.
    IPelrelorCoTraceSession? CoTrace = null);

/// <summary>co 원격 제어 trace(공유 accumulator) — 캡처 on/off, 타입 필터, 현재 스냅샷.</summary>
public interface IPelrelorCoTraceSession
{
    /// <summary>
    /// Every operation returns the current trace result, so callers read state back after each
    /// change.
    /// </summary>
    Task<PELRELOR.Contracts.Control.CoTraceResult> GetAsync(CancellationToken cancellationToken = default);
    Task<PELRELOR.Contracts.Control.CoTraceResult> StartAsync(PELRELOR.Contracts.Control.CoTraceOptions options, CancellationToken cancellationToken = default);
    Task<PELRELOR.Contracts.Control.CoTraceResult> ConfigureAsync(PELRELOR.Contracts.Control.CoTraceOptionsPatch patch, CancellationToken cancellationToken = default);
    Task<PELRELOR.Contracts.Control.CoTraceResult> StopAsync(CancellationToken cancellationToken = default);

    /// <summary>보고서 검토용 — co 캡처만 켠다(실시간 공유 없음). 기본 구현은 null을 돌려준다.</summary>
    Task<PELRELOR.Contracts.Control.CoTraceResult> ReviewStartAsync(PELRELOR.Contracts.Control.CoTraceOptions options, CancellationToken cancellationToken = default)
        => Task.FromResult<PELRELOR.Contracts.Control.CoTraceResult>(null!);
}
