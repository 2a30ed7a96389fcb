namespace PELRELOR.Contracts.Diagnostics;

/// <summary>
/// 원격 프로세스 브라우저가 받아 원격 시스템에서도 같은 의미를 갖는 프로세스 스냅샷입니다.
/// </summary>
public sealed record ProcessInfo(
    int ProcessId,
    string ProcessName,
    string MainWindowTitle,
    string SessionId,
    string UserName);
