/*
 * Per-client settings: a button defaulting to F7 and two display toggles, both on by default.
 */
namespace QuantumFarm;

/// <summary>Client-local convenience settings.</summary>
internal sealed class QuantumFarmClientConfig
{
    public StardewModdingAPI.SButton VisitorReturnKey { get; set; } = StardewModdingAPI.SButton.F7;
    public bool ShowHouseLabels { get; set; } = true;
    public bool ShowReadyRoster { get; set; } = true;
}
