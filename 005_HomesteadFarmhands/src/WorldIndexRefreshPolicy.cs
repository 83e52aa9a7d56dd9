/*
 * Counts ticks and decides when derived location state must be rebuilt. The state is due when it
 * has been invalidated, or once the interval's worth of ticks has passed since MarkRefreshed.
 */
namespace HomesteadFarmhands;

/// <summary>Single-consumer gate for derived active-location state.</summary>
internal sealed class WorldIndexRefreshPolicy
{
    private readonly int interval;
    private int ticksSinceRefresh;
    /// <summary>
    /// Starts true, so the first IsDue check asks for a build.
    /// </summary>
    private bool invalidated = true;

    public WorldIndexRefreshPolicy(int interval = 30)
    {
        if (interval < 1) throw new ArgumentOutOfRangeException(nameof(interval));
        this.interval = interval;
    }

    public void ObserveTick() => ticksSinceRefresh++;
    public void Invalidate() => invalidated = true;
    public bool IsDue() => invalidated || ticksSinceRefresh >= interval;
    public void MarkRefreshed() { ticksSinceRefresh = 0; invalidated = false; }
}
