/*
 * Manages the farmhand home cabins for plots 2 through PlotCount on the main farm. Each cabin is a
 * top-level location in Game1.locations, named per plot and kept always active, and a plot's
 * residence building points at it by name through nonInstancedIndoorsName. Ensure picks or creates
 * a cabin for a plot, tags it with the plot key, assigns or creates its farmhand, then binds the
 * residence. On load, RegisterSavedHomes rebuilds saved homes, and PruneUnboundInitialHomes
 * removes pre-registered cabins that were never used. Most operations return early unless the
 * caller is the main player and the world is ready.
 */
using System.Collections.Generic;
using System.Linq;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData;
using StardewValley.Locations;
using StardewValley.Objects;
using xTile;
using Object = StardewValley.Object;

namespace QuantumFarm;

internal static class MainFarmHomeSlots
{
    /// <summary>
    /// Plot 3 yields "QuantumFarm_Cabin3". RegisterInitialHomes, Ensure and
    /// OrderFreshAdmissionFarmhands all find homes by this exact name.
    /// </summary>
    internal static string GetHomeName(int plot)
    {
        return "QuantumFarm_Cabin" + plot;
    }

    internal static void TrackInitialHomes(
        List<Cabin> tracked,
        bool startsNewWorld,
        System.Func<Cabin>? createHome = null)
    {
        // On a new world the old tracked list is discarded. Otherwise only newly created cabins
        // are appended, because existing ones are not returned below.
        if (startsNewWorld)
            tracked.Clear();
        tracked.AddRange(RegisterInitialHomes(createHome));
    }

    internal static List<Cabin> RegisterInitialHomes(
        System.Func<Cabin>? createHome = null)
    {
        List<Cabin> created = new();
        // Plot 1 is never given a cabin; GetOwnedPlot reports plot 1 for the main player.
        for (int plot = 2; plot <= MainFarmManager.PlotCount; plot++)
        {
            string name = GetHomeName(plot);
            Cabin? existing = Game1.getLocationFromName(name) as Cabin;
            if (existing != null)
            {
                // A cabin already registered under this name is reused and only re-marked always
                // active. It is left out of the returned list.
                existing.isAlwaysActive.Value = true;
                continue;
            }

            Cabin cabin = (createHome ?? CreateNativeHome)();
            cabin.name.Value = name;
            cabin.uniqueName.Value = name;
            // Cleared because this cabin lives directly in Game1.locations rather than as a
            // building's instanced interior.
            cabin.isStructure.Value = false;
            cabin.isAlwaysActive.Value = true;
            Game1.locations.Add(cabin);
            created.Add(cabin);
        }
        // The lookup cache is flushed only when names were added, so getLocationFromName can find
        // them.
        if (created.Count > 0)
            Game1.flushLocationLookup();
        return created;
    }

    internal static bool OrderFreshAdmissionFarmhands()
    {
        if (!Context.IsMainPlayer || !Context.IsWorldReady)
            return false;
        // Range(2, 11) yields plots 2 through 12, eleven homes in plot order.
        Cabin[] initialHomes = Enumerable.Range(2, 11)
            .Select(plot => Game1.getLocationFromName(GetHomeName(plot)) as Cabin)
            .ToArray();
        // Gives up unless every home exists and is owned by an unclaimed, inactive farmhand, and
        // farmhandData holds exactly one entry per home.
        if (initialHomes.Any(home =>
                home?.owner == null ||
                !home.owner.isUnclaimedFarmhand ||
                home.owner.isActive()) ||
            Game1.netWorldState.Value.farmhandData.Count() !=
                initialHomes.Length)
            return false;

        // Farmers are taken in the enumeration order of the farmhandData dictionary.
        Farmer[] orderedFarmers = Game1.netWorldState.Value.farmhandData
            .FieldDict.Values.Select(reference => reference.Value)
            .ToArray();
        // Also gives up if the farmers are not exactly the homes' owners, or if their home names
        // already match the plot order. In that case nothing needs reordering and false is
        // returned.
        if (orderedFarmers.Any(farmer => farmer == null) ||
            !orderedFarmers.ToHashSet().SetEquals(initialHomes.Select(home => home.owner)) ||
            orderedFarmers.Select(farmer => farmer.homeLocation.Value)
                .SequenceEqual(initialHomes.Select(home => home.NameOrUniqueName)))
            return false;

        // Pairs by position, so the first farmer in farmhandData gets QuantumFarm_Cabin2 and the
        // eleventh gets QuantumFarm_Cabin12.
        for (int i = 0; i < initialHomes.Length; i++)
        {
            initialHomes[i].farmhandReference.Value = orderedFarmers[i];
            orderedFarmers[i].homeLocation.Value =
                initialHomes[i].NameOrUniqueName;
        }
        return true;
    }

    internal static int PruneUnboundInitialHomes(
        IEnumerable<Cabin> initialHomes)
    {
        if (!Context.IsWorldReady)
            return 0;

        // Collects every building's interior, so a cabin a building still resolves to is never
        // removed.
        HashSet<GameLocation> bound = new();
        Utility.ForEachBuilding(building =>
        {
            GameLocation? interior = building.GetIndoors();
            if (interior != null)
                bound.Add(interior);
            return true;
        });

        int pruned = 0;
        foreach (Cabin cabin in initialHomes)
        {
            // Finds the cabin by reference; -1 means it is no longer in Game1.locations.
            int index = Enumerable.Range(0, Game1.locations.Count)
                .FirstOrDefault(i => Game1.locations[i] == cabin, -1);
            // Any sign of use keeps the cabin: an owner, a defined farmhand reference, a building
            // binding, any contents or modData, or a farmer standing in it or calling it home.
            if (index < 0 ||
                cabin.HasOwner ||
                cabin.farmhandReference.defined.Value ||
                bound.Contains(cabin) ||
                cabin.objects.Any() ||
                cabin.furniture.Any() ||
                cabin.characters.Any() ||
                cabin.modData.Any() ||
                cabin.terrainFeatures.Any() ||
                cabin.largeTerrainFeatures.Any() ||
                cabin.resourceClumps.Any() ||
                cabin.buildings.Any() ||
                cabin.animals.Any() ||
                cabin.fridge?.Value?.Items.Any() == true ||
                Game1.currentLocation == cabin ||
                Game1.getAllFarmers().Any(farmer =>
                    farmer.currentLocation == cabin ||
                    farmer.homeLocation.Value == cabin.NameOrUniqueName))
                continue;

            // The cabin is removed from the list and from the lookup, then OnRemoved runs. Only
            // these removals are counted.
            Game1.locations.RemoveAt(index);
            Game1.removeLocationFromLocationLookup(cabin);
            cabin.OnRemoved();
            pruned++;
        }
        return pruned;
    }

    internal static void RegisterSavedHomes(
        IEnumerable<GameLocation> savedLocations,
        string plotKey,
        System.Func<Cabin>? createHome = null)
    {
        // Runs only for the host when the live farm uses the Maps/Farm_HomesteadMain map.
        // Backslashes are normalized so either path form matches.
        if (!Context.IsMainPlayer ||
            savedLocations is null ||
            Game1.getLocationFromName("Farm") is not Farm farm ||
            farm.mapPath.Value?.Replace('\\', '/') !=
                "Maps/Farm_HomesteadMain")
            return;

        GameLocation[] saved = savedLocations.ToArray();
        Farm? savedFarm = saved.OfType<Farm>()
            .FirstOrDefault(location => location.Name == "Farm");
        if (savedFarm is null)
            return;

        // Homes are the interior names of saved farm buildings whose plot key parses to
        // 2..PlotCount. Blank names are dropped.
        HashSet<string> homeNames = savedFarm.buildings
            .Where(building =>
                building.modData.TryGetValue(plotKey, out string value) &&
                int.TryParse(value, out int plot) &&
                plot is >= 2 and <= MainFarmManager.PlotCount)
            .Select(building => building.nonInstancedIndoorsName.Value)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet();
        foreach (Cabin saved_cabin in saved.OfType<Cabin>()
            .Where(cabin => homeNames.Contains(cabin.NameOrUniqueName)))
        {
            // A live cabin with the saved name is updated in place; otherwise a new one is created
            // and given the saved names and farmhand reference.
            Cabin? liveCabin = Game1.getLocationFromName(saved_cabin.Name) as Cabin;
            bool added = liveCabin is null;
            liveCabin ??= (createHome ?? CreateNativeHome)();
            liveCabin.name.Value = saved_cabin.Name;
            liveCabin.uniqueName.Value = saved_cabin.uniqueName.Value;
            liveCabin.isStructure.Value = false;
            liveCabin.isAlwaysActive.Value = true;
            liveCabin.farmhandReference.Set(saved_cabin.farmhandReference);
            // Only a newly created cabin is added, so a name is never registered twice.
            if (added)
                Game1.locations.Add(liveCabin);
        }
    }

    internal static Cabin Ensure(
        Farm farm,
        Building residence,
        Farmer? assignedOwner,
        int plot,
        string plotKey,
        System.Func<Cabin>? createHome = null,
        System.Action<Cabin>? createFarmhand = null,
        System.Action<Cabin>? initializeHome = null)
    {
        // Callers get null when not host, the world is not ready, the plot is outside
        // 2..PlotCount, or the residence is missing.
        if (!Context.IsMainPlayer || !Context.IsWorldReady ||
            plot <= 1 || plot > MainFarmManager.PlotCount ||
            residence is null)
            return null!;

        Cabin? owned = assignedOwner is null
            ? null
            : FindOwnedCabin(assignedOwner);
        Cabin? instanced = residence.GetIndoors() as Cabin;
        // An instanced interior that is not a Cabin would be lost if replaced, so the call throws
        // instead.
        if (residence.indoors.Value is not null && instanced is null)
            throw new System.InvalidOperationException(
                $"Main-farm plot {plot} has an existing instanced interior; refusing to discard it.");

        int instancedPlot = 0;
        // Records whether MainFarmPlotAssignment.TryGet reports a plot for the instanced cabin's
        // owner, and which plot.
        bool instancedPlotClaimed =
            instanced?.owner is not null &&
            MainFarmPlotAssignment.TryGet(instanced.owner, out instancedPlot);
        if (assignedOwner is not null &&
            ShouldRejectOwnerReplacement(
                instanced?.HasOwner == true,
                instanced?.owner?.isUnclaimedFarmhand == true,
                instanced?.owner?.UniqueMultiplayerID ==
                    assignedOwner.UniqueMultiplayerID,
                instancedPlotClaimed,
                instancedPlotClaimed && instancedPlot == plot))
            throw new System.InvalidOperationException(
                $"Main-farm plot {plot} belongs to another cabin owner; refusing to overwrite their home.");

        // Without an assigned owner, a candidate must be ownerless or held by an unclaimed
        // farmhand. With one, CanAssignTo decides. Either way, no other plot-tagged building may
        // already resolve to the candidate.
        bool available (Cabin? candidate) => candidate is not null &&
                (assignedOwner is null
                    ? !candidate.HasOwner || candidate.owner.isUnclaimedFarmhand
                    : candidate.CanAssignTo(assignedOwner)) &&
                !farm.buildings.Any(other =>
                    other != residence &&
                    other.modData.ContainsKey(plotKey) &&
                    other.GetIndoors() == candidate);

        // Search order: the owner's existing cabin, then the residence's instanced cabin, then the
        // plot-named cabin, then any available cabin, and only then a new one.
        if (owned is null && available(instanced))
            owned = instanced;
        if (owned is null &&
            Game1.getLocationFromName(GetHomeName(plot)) is Cabin indexed &&
            available(indexed))
            owned = indexed;
        owned ??= EnumerateCabins().FirstOrDefault(candidate =>
            available(candidate));
        if (owned is null)
        {
            owned = (createHome ?? CreateNativeHome)();
            owned.name.Value = GetHomeName(plot);
            owned.uniqueName.Value = owned.name.Value;
            owned.isStructure.Value = false;
            Game1.locations.Add(owned);
            Game1.flushLocationLookup();
        }
        owned.isAlwaysActive.Value = true;
        // Starter contents are added only to the plot-named cabin, and only before it is tagged,
        // so a repeat call does not add them again.
        if (owned.Name == GetHomeName(plot) &&
            !owned.modData.ContainsKey(plotKey))
            (initializeHome ?? InitializeNativeHome)(owned);
        owned.modData[plotKey] = plot.ToString();
        // An owner whom GetPlayer cannot find is detached before the new owner is assigned or a
        // farmhand is created.
        if (owned.owner is not null &&
            Game1.GetPlayer(owned.owner.UniqueMultiplayerID, false) is null)
            owned.farmhandReference.Value = null!;
        if (assignedOwner is not null)
            owned.AssignFarmhand(assignedOwner);
        else
            (createFarmhand ?? (home => home.CreateFarmhand()))(owned);
        // Checked again after assignment: an instanced interior other than the chosen cabin still
        // causes a throw rather than being discarded.
        if (residence.indoors.Value is not null &&
            residence.indoors.Value != owned)
            throw new System.InvalidOperationException(
                $"Main-farm plot {plot} has an existing instanced interior; refusing to discard it.");
        if (residence.indoors.Value is null)
            residence.nonInstancedIndoorsName.Value = owned.NameOrUniqueName;
        residence.UpdateIndoorParent();
        return owned;
    }

    /// <summary>
    /// Rejects only a real, claimed owner who is someone else and has no plot recorded, or has this
    /// plot recorded. Example: an owner recorded on plot 4 while plot 3 is being ensured gives
    /// false, so replacement is allowed.
    /// </summary>
    internal static bool ShouldRejectOwnerReplacement(
        bool hasOwner,
        bool ownerIsUnclaimed,
        bool sameOwner,
        bool ownerHasAssignedPlot,
        bool ownerAssignedToThisPlot)
    {
        return hasOwner && !ownerIsUnclaimed && !sameOwner &&
            (!ownerHasAssignedPlot || ownerAssignedToThisPlot);
    }

    /// <summary>
    /// Built from the Cabin building's indoor map with objects and furniture emptied.
    /// InitializeNativeHome supplies starter contents separately.
    /// </summary>
    private static Cabin CreateNativeHome()
    {
        Cabin cabin = new(@"Maps\" +
            Game1.buildingData["Cabin"].IndoorMap);
        cabin.objects.Clear();
        cabin.furniture.Clear();
        return cabin;
    }

    private static void InitializeNativeHome(Cabin cabin)
    {
        // A second template cabin supplies the starter objects and furniture.
        Cabin native = new(@"Maps\" +
            Game1.buildingData["Cabin"].IndoorMap);
        cabin.netObjects.MoveFrom(native.netObjects);
        // Furniture is copied out and the template emptied before adding, so no item is held by
        // both collections.
        Furniture[] furniture = native.furniture.ToArray();
        native.furniture.Clear();
        foreach (Furniture item in furniture)
            cabin.furniture.Add(item);
        // A throwaway building bound to the cabin by name runs the Cabin building data's indoor
        // initialization against that named cabin.
        Building proxy = new();
        proxy.nonInstancedIndoorsName.Value = cabin.NameOrUniqueName;
        proxy.InitializeIndoor(Game1.buildingData["Cabin"], true, false);
    }

    internal static Cabin? FindOwnedCabin(Farmer owner)
    {
        // Checks the owner's home location first, accepting it only if the multiplayer id matches.
        // Otherwise it scans every cabin.
        if (Game1.getLocationFromName(owner.homeLocation.Value) is
                Cabin cached &&
            cached.owner?.UniqueMultiplayerID ==
                owner.UniqueMultiplayerID)
            return cached;
        return EnumerateCabins()
            .FirstOrDefault(cabin =>
                cabin.owner?.UniqueMultiplayerID ==
                    owner.UniqueMultiplayerID);
    }

    internal static int GetOwnedPlot(
        Farm farm,
        Farmer? farmer,
        string plotKey)
    {
        if (farmer is null || farm is null)
            return 0;
        // The main player is always plot 1. Unclaimed or homeless farmhands, and cabins with no
        // tagged building in range, give 0.
        if (farmer.IsMainPlayer)
            return 1;
        if (farmer.isUnclaimedFarmhand || FindOwnedCabin(farmer) is not Cabin cabin)
            return 0;
        foreach (Building building in farm.buildings)
        {
            if (building.GetIndoors() != cabin ||
                !building.modData.TryGetValue(plotKey, out string value) ||
                !int.TryParse(value, out int plot))
                continue;
            if (plot is >= 2 and <= MainFarmManager.PlotCount)
                return plot;
        }
        return 0;
    }

    internal static void BindHomeProxy(Building proxy, Farmer owner)
    {
        if (!Context.IsMainPlayer || !Context.IsWorldReady ||
            proxy is null || owner is null)
            return;
        // The host's home is the FarmHouse. A farmhand's home is their cabin, found by multiplayer
        // id.
        FarmHouse? home = owner.IsMainPlayer
            ? Game1.getLocationFromName("FarmHouse") as FarmHouse
            : FindOwnedCabin(owner);
        // Throws unless the resolved home's owner is this farmer, so a proxy is never pointed at
        // someone else's home.
        if (home?.owner?.UniqueMultiplayerID !=
                owner.UniqueMultiplayerID)
            throw new System.InvalidOperationException(
                $"Can't bind a homestead proxy without farmer {owner.UniqueMultiplayerID}'s proven home.");
        if (proxy.indoors.Value is not null && proxy.indoors.Value != home)
            throw new System.InvalidOperationException(
                "The homestead home proxy has a different instanced interior; refusing to discard it.");
        if (proxy.indoors.Value is null)
            proxy.nonInstancedIndoorsName.Value = home!.NameOrUniqueName;
    }

    internal static IEnumerable<Cabin> EnumerateCabins()
    {
        // Combines top-level cabins with cabins that are building interiors. The HashSet removes
        // duplicates, and the enumeration order is not defined.
        HashSet<Cabin> cabins = new(Game1.locations.OfType<Cabin>());
        Utility.ForEachBuilding(building =>
        {
            if (building.GetIndoors() is Cabin cabin)
                cabins.Add(cabin);
            return true;
        });
        return cabins;
    }

    internal static bool HasNativeHostSlot(Farm farm)
    {
        // True when any farm building's interior is a cabin whose owner GetPlayer can find.
        return farm.buildings.Any(building =>
            building.GetIndoors() is Cabin cabin &&
            cabin.HasOwner &&
            Game1.GetPlayer(cabin.owner.UniqueMultiplayerID, false) is not null);
    }
}
