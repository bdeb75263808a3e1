/*
 * Schedules provider refreshes: one is due when the scheduled time passes or the account-loaded
 * flag flips, and the next time comes one second later before warmupUntil, thirty seconds after.
 */
namespace Rallano;

// Transition detection complements periodic refresh.
internal static class ProviderRefreshPolicy
{
    internal static readonly TimeSpan StartupWarmup = TimeSpan.FromSeconds(25);
    internal static readonly TimeSpan WarmupInterval = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan SteadyInterval = TimeSpan.FromSeconds(30);

    internal static bool IsDue(DateTime now, DateTime nextRefresh, bool accountLoaded,
        bool previousAccountLoaded) =>
        accountLoaded != previousAccountLoaded || now >= nextRefresh;

    internal static DateTime NextRefresh(DateTime now, DateTime warmupUntil) =>
        now.Add(now < warmupUntil ? WarmupInterval : SteadyInterval);
}
