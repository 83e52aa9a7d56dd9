/*
 * Connects the crabber's work loop to the Fjord Aquarium mod, whose API is looked up from the mod
 * registry each time it is needed. Service hands one pass to the API's ServiceOutputs or
 * ServiceRequests and turns the returned counts into an AquariumServiceResult. ListWork scans
 * every aquarium building's interior for tanks holding an output or with a positive request count.
 * The static helpers read tank state straight from modData strings, so GetTanks, DescribeTanks and
 * AllTanksStocked work without the API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData;
using StardewValley.GameData.Locations;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Tools;
using Object = StardewValley.Object;

namespace HomesteadFarmhands;

/// <summary>Bridges Homestead's crabber and the Aquarium mod's fixture state.</summary>
internal sealed class AquariumManager
{
    /// <summary>
    /// Each field takes the value stored under the key of the same name in the API's result
    /// dictionary, or zero when that key is absent.
    /// </summary>
    internal readonly record struct AquariumServiceResult(
        int Outputs,
        int Requests,
        int HarvestBlocked,
        int SupplyBlocked);

    /// <summary>
    /// IsAquarium matches a building by comparing its buildingType to this string exactly.
    /// </summary>
    public const string BuildingId = "garnovex.HomesteadFarmhands_Aquarium";
    /// <summary>
    /// ListWork treats a tank as having a pending request only when this value parses to an integer
    /// above zero.
    /// </summary>
    public const string RequestCountKey = "garnovex.HomesteadFarmhands/Aquarium/RequestCount";

    private const string FishKey = "garnovex.HomesteadFarmhands/Aquarium/Fish";
    private const string CountKey = "garnovex.HomesteadFarmhands/Aquarium/Count";
    private const string CapacityKey = "garnovex.HomesteadFarmhands/Aquarium/Capacity";
    /// <summary>
    /// GetTanks counts a fish tank as a fixture only if this key is present, whatever its value.
    /// </summary>
    private const string TankKey = "garnovex.HomesteadFarmhands/Aquarium/Tank";
    private const string RequestKey = "garnovex.HomesteadFarmhands/Aquarium/Request";

    private readonly IModRegistry registry;
    private readonly IMonitor monitor;

    /// <summary>Work exposed for crabber I/O.</summary>
    internal readonly record struct AquariumWorkItem(
        GameLocation Location,
        Microsoft.Xna.Framework.Vector2 Tile,
        bool IsOutput,
        string? ItemId);

    public AquariumManager(IModRegistry registry, IMonitor monitor)
    {
        this.registry = registry;
        this.monitor = monitor;
    }

    /// <summary>
    /// The API is resolved again on every access, so it can be null on one call and available on a
    /// later one.
    /// </summary>
    private IFjordAquariumApi? Api =>
        registry.GetApi<IFjordAquariumApi>("garnovex.FjordAquarium");

    public static bool IsAquarium(Building building) => building.buildingType.Value == BuildingId;

    /// <summary>
    /// RequireApi throws when the API is missing, while EnsureAllInteriors just does nothing in
    /// that case.
    /// </summary>
    public void EnsureInterior(Building aquarium) => RequireApi().EnsureInterior(aquarium);

    public void EnsureAllInteriors() => Api?.EnsureAllInteriors();
    public void MigrateOutdoorPonds() => RequireApi().MigrateOutdoorPonds();

    public AquariumServiceResult Service(
        Farm farm,
        Chest? supply,
        Chest? harvest,
        bool collectOutputs,
        IReadOnlyCollection<string>? outputItemIds = null)
    {
        IFjordAquariumApi? api = Api;
        if (api is null)
        {
            monitor.LogOnce(
                "Fjord Aquarium's API is unavailable; the crabber will wait instead of touching Aquarium state.",
                LogLevel.Error);
            // With no API, the pass reports one blocked unit on the side that was asked for,
            // HarvestBlocked for outputs and SupplyBlocked for requests, so callers see a blocked
            // state and not an idle one.
            return collectOutputs ? new AquariumServiceResult(0, 0, 1, 0) : new AquariumServiceResult(0, 0, 0, 1);
        }

        // A null outputItemIds selects the overload without an item filter. A request pass ignores
        // harvest and uses supply.
        IDictionary<string, int> result = collectOutputs
            ? outputItemIds is null
                ? api.ServiceOutputs(farm, harvest)
                : api.ServiceOutputs(farm, harvest, outputItemIds)
            : api.ServiceRequests(farm, supply);
        return new AquariumServiceResult(
            ReadResult(result, "Outputs"),
            ReadResult(result, "Requests"),
            ReadResult(result, "HarvestBlocked"),
            ReadResult(result, "SupplyBlocked"));
    }

    /// <summary>Enumerates current output and request markers in loaded Aquarium interiors.</summary>
    public IEnumerable<AquariumWorkItem> ListWork(Farm farm)
    {
        foreach (Building aquarium in farm.buildings.Where(IsAquarium))
        {
            GameLocation? interior = aquarium.GetIndoors();
            // Buildings whose interior is null are skipped.
            if (interior is null)
                continue;

            foreach (Object tank in GetTanks(aquarium))
            {
                // One tank can yield two items in the same pass: one for its held output and one
                // for its request.
                if (tank.heldObject.Value is { } output)
                    yield return new AquariumWorkItem(interior, tank.TileLocation, true, output.QualifiedItemId);
                // The request's ItemId is null when RequestKey is missing, and
                // GetPendingRequestItemIds drops such entries.
                if (ReadInt(tank, RequestCountKey) > 0)
                    yield return new AquariumWorkItem(interior, tank.TileLocation, false,
                        tank.modData.GetValueOrDefault(RequestKey));
            }
        }
    }

    /// <summary>Returns queued Aquarium request item ids without mutating fixture state.</summary>
    public IReadOnlySet<string> GetPendingRequestItemIds(Farm farm) =>
        ListWork(farm)
            .Where(item => !item.IsOutput && !string.IsNullOrWhiteSpace(item.ItemId))
            .Select(item => item.ItemId!)
            .ToHashSet(StringComparer.Ordinal);

    public void ConfigureFixtureTank(
        Object tank,
        string fishId,
        int population,
        int lastUnlockedGate,
        bool goldenCracker = false) =>
        RequireApi().ConfigureFixtureTank(tank, fishId, population, lastUnlockedGate, goldenCracker);
    /// <summary>
    /// Tanks are sorted by row (Y) and then column (X), so indices stay in a fixed order across
    /// calls. A building with no interior gives an empty list.
    /// </summary>
    public static IReadOnlyList<Object> GetTanks(Building aquarium)
    {
        GameLocation? interior = aquarium.GetIndoors();
        return interior?.furniture.OfType<FishTankFurniture>()
            .Where(tank => tank.modData.ContainsKey(TankKey))
            .OrderBy(tank => tank.TileLocation.Y)
            .ThenBy(tank => tank.TileLocation.X)
            .Cast<Object>()
            .ToArray() ?? Array.Empty<Object>();
    }
    /// <summary>
    /// A tank with no fish key, a count of 0 and a capacity of 10 shows as "1:empty 0/10".
    /// Numbering starts at 1 in GetTanks order.
    /// </summary>
    public static string DescribeTanks(Building aquarium) =>
        string.Join(", ", GetTanks(aquarium).Select((tank, index) =>
            $"{index + 1}:{tank.modData.GetValueOrDefault(FishKey) ?? "empty"} {ReadInt(tank, CountKey)}/{ReadInt(tank, CapacityKey)}"));
    /// <summary>
    /// This needs exactly 8 fixture tanks, so 7 or 9 give false even if every one is stocked.
    /// </summary>
    public static bool AllTanksStocked(Building aquarium)
    {
        IReadOnlyList<Object> tanks = GetTanks(aquarium);
        return tanks.Count == 8 && tanks.All(tank => !string.IsNullOrWhiteSpace(tank.modData.GetValueOrDefault(FishKey)) &&
            ReadInt(tank, CountKey) > 0);
    }
    private IFjordAquariumApi RequireApi() =>
        Api ?? throw new InvalidOperationException("Fjord Aquarium is required but its API is unavailable.");

    /// <summary>
    /// A missing or non-numeric value reads as 0.
    /// </summary>
    private static int ReadInt(Object tank, string key) =>
        int.TryParse(tank.modData.GetValueOrDefault(key), out int value) ? value : 0;

    private static int ReadResult(IDictionary<string, int> result, string key) =>
        result.TryGetValue(key, out int value) ? value : 0;
}
