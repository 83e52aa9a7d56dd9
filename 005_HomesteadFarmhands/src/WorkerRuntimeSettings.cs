/*
 * Holds a per-session worker speed multiplier kept between 1 and 10, where SetSpeed clamps input
 * (0 becomes 1, 15 becomes 10) and Reset puts it back to 1.
 */
namespace HomesteadFarmhands;

/// <summary>Stores session-only worker tuning.</summary>
internal sealed class WorkerRuntimeSettings
{
    public const int MaximumSpeedMultiplier = 10;
    public int SpeedMultiplier { get; private set; } = 1;

    public void SetSpeed(int multiplier)
    {
        SpeedMultiplier = Math.Clamp(multiplier, 1, MaximumSpeedMultiplier);
    }

    /// <summary>Restores default values for a fresh new-farm session.</summary>
    public void Reset()
    {
        SpeedMultiplier = 1;
    }
}
