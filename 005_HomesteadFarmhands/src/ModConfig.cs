/*
 * Holds the tunable settings for the farmhands' lodge cost, wages, work limits, hours and name
 * roster, each with a default. Normalize forces every value into a fixed range and cleans the
 * roster, so code reading the config afterwards sees bounded values. Some bounds depend on values
 * clamped just before them, so the order of the clamps matters.
 */
namespace HomesteadFarmhands;

internal sealed class ModConfig
{
    /// <summary>Coin charged when the farmhands' lodge is placed.</summary>
    public int BuildingCost { get; set; } = 25000;
    public int BuildingWood { get; set; } = 300;
    public int BuildingStone { get; set; } = 100;
    public int BuildingCloth { get; set; } = 5;
    public int DailyWagePerFarmhand { get; set; } = 250;
    public int MaximumPayrollBank { get; set; } = 28000;

    public int MaximumWorkersPerLodge { get; set; } = 4;
    public int WorkMinutesPerWorker { get; set; } = 480;
    public int MaximumUniqueItemTypesPerTrip { get; set; } = 2;
    public int PickupBatchSize { get; set; } = 8;
    public int MaximumFieldTiles { get; set; } = 625;

    public int WorkStartTime { get; set; } = 610;
    /// <summary>Latest hour farmhands are allowed to start a new work order.</summary>
    public int WorkEndTime { get; set; } = 2600;

    public int MaximumBuildingDetourTiles { get; set; } = 12;
    /// <summary>Default roster.</summary>
    public string[] NamePool { get; set; } = ["Mara", "Rowan", "Tess", "Eli", "June", "Kit", "Noah", "Wren", "Ivy", "Beau", "Mae", "Finn"];
    public void Normalize()
    {
        BuildingCost = Math.Clamp(BuildingCost, 0, 10_000_000);
        BuildingWood = Math.Clamp(BuildingWood, 0, 9999);
        BuildingStone = Math.Clamp(BuildingStone, 0, 9999);
        BuildingCloth = Math.Clamp(BuildingCloth, 0, 999);

        DailyWagePerFarmhand = Math.Clamp(DailyWagePerFarmhand, 0, 100_000);
        // The lower bound is the already clamped wage, so the bank always holds at least one day's
        // wage; with a wage of 500 and a bank of 300, the bank becomes 500.
        MaximumPayrollBank = Math.Clamp(MaximumPayrollBank, DailyWagePerFarmhand, 10_000_000);
        MaximumWorkersPerLodge = Math.Clamp(MaximumWorkersPerLodge, 1, 4);
        WorkMinutesPerWorker = Math.Clamp(WorkMinutesPerWorker, 10, 1200);
        MaximumUniqueItemTypesPerTrip = Math.Clamp(MaximumUniqueItemTypesPerTrip, 1, 12);
        PickupBatchSize = Math.Clamp(PickupBatchSize, 1, 36);
        MaximumFieldTiles = Math.Clamp(MaximumFieldTiles, 25, 625);
        WorkStartTime = Math.Clamp(WorkStartTime, 600, 2400);
        // Uses the clamped start time as its floor; a start of 700 and an end of 650 gives an end
        // of 700.
        WorkEndTime = Math.Clamp(WorkEndTime, WorkStartTime, 2600);
        MaximumBuildingDetourTiles = Math.Clamp(MaximumBuildingDetourTiles, 0, 100);
        // A null roster becomes empty, blank names are dropped, and names are trimmed, so " Kit"
        // and "kit" count as one entry.
        NamePool = (NamePool ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Keeps the roster from ever being empty after normalizing.
        if (NamePool.Length == 0)
            NamePool = ["Mara"];
    }
}
