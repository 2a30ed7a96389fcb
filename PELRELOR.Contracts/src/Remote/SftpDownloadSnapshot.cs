namespace PELRELOR.Contracts.Remote;

/// <summary>
/// 파일 다운로드 진행 상황 스냅샷입니다.
/// </summary>
public sealed record SftpDownloadSnapshot(string LocalPath, long BytesWritten);
