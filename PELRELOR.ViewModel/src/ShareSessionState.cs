/*
 * Holds the process-wide share session id, title and realtime connection, which only this assembly
 * can set.
 */
using PELRELOR.Infrastructure.Services;

namespace PELRELOR.ViewModel;

public static class ShareSessionState
{
    public static string? CurrentSid { get; internal set; }
    public static string CurrentTitle { get; internal set; }
    public static IRealtime? CurrentRealtime { get; internal set; }
}
