/*
 * Bundles close and release timeouts with a settlement-query flag: Interactive waits 10s/3s and
 * queries, while Shutdown waits 3s/2s and skips the query.
 */
namespace PELRELOR.ViewModel.Control;

public sealed record CoTraceStopTimeouts(
    TimeSpan Close,
    TimeSpan Release,
    bool QuerySettlement = true)
{
    public static CoTraceStopTimeouts Interactive { get; } = new(
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(3));

    public static CoTraceStopTimeouts Shutdown { get; } = new(
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(2),
        false);
}
