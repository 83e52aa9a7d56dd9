/*
 * Declares the method shapes this add-on expects from its companions: an aquarium building API, an
 * automation validation API and a status API. The using directive supplies MonoGame's Vector2 for
 * tile and workbench positions.
 */
using Microsoft.Xna.Framework;

namespace HomesteadFarmhands;

/* Copied, not shared: each SMAPI mod retains an independent contract boundary. */
public interface IFjordAquariumApi
{
    bool IsAquarium(StardewValley.Buildings.Building building);
    void EnsureInterior(StardewValley.Buildings.Building aquarium);
    void EnsureAllInteriors();
    void MigrateOutdoorPonds();
    System.Collections.Generic.IReadOnlyList<StardewValley.Object> GetTanks(StardewValley.Buildings.Building aquarium);
    /// <summary>
    /// Population and gate are plain ints, and goldenCracker defaults to false when omitted.
    /// </summary>
    void ConfigureFixtureTank(StardewValley.Object tank, string fishId, int population, int lastUnlockedGate, bool goldenCracker = false);
    string DescribeTanks(StardewValley.Buildings.Building aquarium);
    bool AllTanksStocked(StardewValley.Buildings.Building aquarium);
    string GetRequestCountKey();
    /// <summary>
    /// Service receives both the supply and harvest chests. ServiceOutputs receives only the
    /// harvest chest, and ServiceRequests only the supply chest.
    /// </summary>
    System.Collections.Generic.IDictionary<string, int> Service(
        StardewValley.Farm farm, StardewValley.Objects.Chest supply, StardewValley.Objects.Chest harvest);
    System.Collections.Generic.IDictionary<string, int> ServiceOutputs(
        StardewValley.Farm farm, StardewValley.Objects.Chest harvest);
    /// <summary>
    /// This overload adds a collection of qualified item ids, the same kind of id the trip
    /// selectors group by.
    /// </summary>
    System.Collections.Generic.IDictionary<string, int> ServiceOutputs(
        StardewValley.Farm farm,
        StardewValley.Objects.Chest harvest,
        System.Collections.Generic.IReadOnlyCollection<string> qualifiedItemIds);
    System.Collections.Generic.IDictionary<string, int> ServiceRequests(
        StardewValley.Farm farm, StardewValley.Objects.Chest supply);
}

public interface IFjordAutomationValidationApi
{
    void QueueReload(StardewValley.GameLocation location);
    System.Collections.Generic.List<StardewValley.Objects.Chest> GetChestsInNetwork(
        StardewValley.GameLocation location, Vector2 workbenchPosition);
    /// <summary>
    /// Role and direction travel as plain ints, since the contract references no type from the
    /// other add-on.
    /// </summary>
    bool ConfigureRelayDevice(StardewValley.GameLocation location, Vector2 tile, int role,
        int channel, int direction, long ownerId);
    System.Collections.Generic.IDictionary<string, string> GetRelayDevice(
        StardewValley.GameLocation location, Vector2 tile);
}

public interface ITemporalReplayApi
{
    System.Collections.Generic.IDictionary<string, string> GetStatus();
}
