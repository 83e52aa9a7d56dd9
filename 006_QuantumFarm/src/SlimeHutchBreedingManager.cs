/*
 * Accumulates slime egg output in each slime hutch at day end and later places it on the hutch
 * floor. OnDayEnding turns adult non-prismatic slimes and watered troughs into per-tier egg counts
 * through SlimeHutchBreedingPolicy, then adds them to a count list stored in the hutch's modData.
 * DepositPendingEggs reads that list back, stacks or places the eggs, and writes back whatever
 * found no room. Both steps run only for the main player with a ready world, and the modData entry
 * is the only state passed between them.
 */
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Monsters;

namespace QuantumFarm;

internal sealed class SlimeHutchBreedingManager
{
    /// <summary>
    /// Key of the hutch modData entry that holds pending counts as "Tier:count" pairs joined by
    /// ';'.
    /// </summary>
    private const string PendingEggsKey = "dortatro.QuantumFarm/SlimeBreedingPending";
    private readonly IMonitor monitor;
    private readonly HostSoloModeManager hostSoloMode;

    internal SlimeHutchBreedingManager(IMonitor monitor, HostSoloModeManager hostSoloMode)
    {
        this.monitor = monitor;
        this.hostSoloMode = hostSoloMode;
    }

    internal void OnDayEnding()
    {
        if (!Context.IsMainPlayer || !Context.IsWorldReady)
            return;

        foreach (var hutch in EnumerateHutches())
        {
            if (!this.hostSoloMode.ShouldProgressLocation(hutch))
                continue;
            // Only grown slimes (ageUntilFullGrown at or below zero) that are not prismatic count.
            // The cute flag becomes the candidate's SexMarker, and the tier comes from the slime's
            // name and body color.
            var candidates = hutch.characters.OfType<GreenSlime>()
                .Where(slime => slime.ageUntilFullGrown.Value <= 0 && !slime.prismatic.Value)
                .Select(slime => new SlimeBreedingCandidate(
                    slime.cute.Value,
                    SlimeHutchBreedingPolicy.Classify(slime.Name, slime.color.Value.R, slime.color.Value.G, slime.color.Value.B)))
                .ToList();
            // Counts the true entries in waterSpots, so two of four watered troughs gives 2.
            var wateredTroughs = Enumerable.Range(0, hutch.waterSpots.Length).Count(index => hutch.waterSpots[index]);
            var eggs = SlimeHutchBreedingPolicy.GetDailyEggs(candidates, wateredTroughs);
            // New eggs add to counts left from earlier nights instead of replacing them, so eggs
            // that found no floor space keep waiting.
            var pending = ReadPending(hutch);
            foreach (var (tier, count) in eggs)
                pending[tier] = pending.GetValueOrDefault(tier) + count;
            WritePending(hutch, pending);
        }
    }

    internal void DepositPendingEggs()
    {
        if (!Context.IsMainPlayer || !Context.IsWorldReady)
            return;

        foreach (var hutch in EnumerateHutches())
        {
            var pending = ReadPending(hutch);
            if (pending.Count == 0)
                continue;

            // Tiers are deposited in ascending order, so lower tiers take free tiles first. The
            // keys are copied to an array because the loop changes pending.
            foreach (var tier in pending.Keys.OrderBy(tier => tier).ToArray())
            {
                // Deposit returns the eggs that would not fit: a positive remainder stays pending,
                // and zero drops the tier.
                var remaining = Deposit(hutch, SlimeHutchBreedingPolicy.GetEggId(tier), pending[tier]);
                if (remaining > 0)
                    pending[tier] = remaining;
                else
                    pending.Remove(tier);
            }

            // Writing an empty map removes the modData entry.
            WritePending(hutch, pending);
            if (pending.Count > 0)
            {
                this.monitor.Log(
                    $"Slime breeding output is waiting for open floor space in {hutch.NameOrUniqueName}.",
                    LogLevel.Warn);
            }
        }
    }

    private static int Deposit(SlimeHutch hutch, string itemId, int count)
    {
        // A negative count acts as zero.
        var remaining = Math.Max(0, count);
        foreach (var item in hutch.Objects.Values.Where(item => item.QualifiedItemId == itemId))
        {
            // Existing floor stacks of the same item are topped up first. For example, 150 eggs
            // and a 900-egg stack with a maximum of 999 adds 99 there and carries 51 on.
            var room = Math.Min(remaining, Math.Max(0, item.maximumStackSize() - item.Stack));
            item.Stack += room;
            remaining -= room;
            if (remaining == 0)
                return 0;
        }

        // Remaining eggs go out as new stacks, one per free tile, each no larger than the item's
        // maximum stack size. When the floor is full, the tiles run out before the eggs do.
        foreach (var tile in GetPlacementTiles(hutch))
        {
            var egg = ItemRegistry.Create<StardewValley.Object>(itemId);
            var stackSize = Math.Min(remaining, egg.maximumStackSize());
            egg.Stack = stackSize;
            egg.TileLocation = tile;
            egg.IsSpawnedObject = true;
            egg.CanBeGrabbed = true;
            egg.CanBeSetDown = false;
            hutch.Objects.Add(tile, egg);
            remaining -= stackSize;
            if (remaining == 0)
                break;
        }

        return remaining;
    }

    private static IEnumerable<Microsoft.Xna.Framework.Vector2> GetPlacementTiles(SlimeHutch hutch)
    {
        // Width and height come from the first map layer, so a missing map gives zero and no
        // tiles.
        var width = hutch.Map?.Layers.FirstOrDefault()?.LayerWidth ?? 0;
        // Rows stay below 12, and row 0, column 0 and the last column are skipped. For a 20-wide
        // map, x runs from 1 to 18 and y runs from 1 to 11.
        var height = Math.Min(12, hutch.Map?.Layers.FirstOrDefault()?.LayerHeight ?? 0);
        for (var y = 1; y < height; y++)
        for (var x = 1; x < width - 1; x++)
        {
            var tile = new Microsoft.Xna.Framework.Vector2(x, y);
            // A tile is offered only if it holds no object, the location accepts an item there,
            // and its Back layer has no NPCBarrier property.
            if (!hutch.Objects.ContainsKey(tile)
                && hutch.CanItemBePlacedHere(tile)
                && hutch.doesTileHaveProperty(x, y, "NPCBarrier", "Back") is null)
            {
                yield return tile;
            }
        }
    }

    private static Dictionary<SlimeEggTier, int> ReadPending(SlimeHutch hutch)
    {
        var pending = new Dictionary<SlimeEggTier, int>();
        var text = hutch.modData.GetValueOrDefault(PendingEggsKey);
        // A missing or blank entry means nothing is pending.
        if (string.IsNullOrWhiteSpace(text))
            return pending;

        foreach (var entry in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = entry.Split(':');
            // Entries are skipped when they are malformed, use a tier name that does not match
            // case-sensitively, give a number outside the enum, or have a count that is not
            // positive.
            if (pair.Length == 2 && Enum.TryParse<SlimeEggTier>(pair[0], false, out var tier)
                && Enum.IsDefined(tier) && int.TryParse(pair[1], out var count) && count > 0)
            {
                // A repeated tier is summed in long arithmetic and capped, so Blue:9000 and
                // Blue:2000 read back as 9999.
                pending[tier] = (int)Math.Min(9999L, (long)pending.GetValueOrDefault(tier) + count);
            }
        }

        return pending;
    }

    private static void WritePending(SlimeHutch hutch, IReadOnlyDictionary<SlimeEggTier, int> pending)
    {
        // Only positive counts are written, sorted by tier and each capped at 9999, so the same
        // counts always produce the same text.
        var text = string.Join(
            ';',
            pending.Where(pair => pair.Value > 0)
                .OrderBy(pair => pair.Key)
                .Select(pair => $"{pair.Key}:{Math.Min(9999, pair.Value)}"));
        if (text.Length is 0)
            hutch.modData.Remove(PendingEggsKey);
        else
            hutch.modData[PendingEggsKey] = text;
    }

    private static IEnumerable<SlimeHutch> EnumerateHutches()
    {
        var seen = new HashSet<GameLocation>();
        // Walks locations depth first, including building interiors nested at any depth. Lists are
        // reversed before pushing so their items pop in the original order.
        var pending = new Stack<GameLocation>(Game1.locations.Reverse());
        while (pending.Count > 0)
        {
            var location = pending.Pop();
            // The seen set stops a location that is reached twice from being visited again.
            if (location is null || !seen.Add(location))
                continue;
            if (location is SlimeHutch hutch)
                yield return hutch;
            foreach (var building in location.buildings.Reverse())
            {
                var interior = building.GetIndoors();
                if (interior is not null)
                    pending.Push(interior);
            }
        }
    }
}
