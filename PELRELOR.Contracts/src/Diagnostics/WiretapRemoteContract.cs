namespace PELRELOR.Contracts.Diagnostics;

/// <summary>
/// 원격 직렬 포트 트랩이 전송하는 이벤트의 기반 레코드입니다.
/// </summary>
public abstract record WiretapEvent;

/// <summary>
/// 직렬 포트 트랩 후킹을 시작함을 알리는 이벤트입니다.
/// </summary>
public sealed record WiretapHookStarted : WiretapEvent;

/// <summary>
/// 직렬 포트 트랩 후킹을 종료함을 알리는 이벤트입니다.
/// </summary>
public sealed record WiretapHookEnded : WiretapEvent;

/// <summary>
/// 모니터링 대상 포트가 열렸음을 알립니다.
/// </summary>
public sealed record WiretapPortOpened(string PortName) : WiretapEvent;

/// <summary>
/// 모니터링 대상 포트에 구성 정보가 설정되었음을 알립니다.
/// </summary>
public sealed record WiretapPortConfigured(WiretapSerialConfiguration Configuration) : WiretapEvent;

/// <summary>
/// 직렬 포트 데이터 전송 이벤트입니다.
/// </summary>
public sealed record WiretapDataTransferred(
    WiretapTransferKind Kind,
    byte[] Data,
    uint BytesTransferred) : WiretapEvent;

/// <summary>
/// 원격으로 전송되는 직렬 포트 구성 정보입니다.
/// </summary>
public sealed record WiretapSerialConfiguration(int BaudRate, int DataBits, int Parity, int StopBits);
