/*
 * Decides, through the solo-mode source handed to ApplyPatches, whether each location, building
 * and farm-animal update may run, and wraps every allowed location update in a disposable
 * progression scope. A finalizer closes that scope even when the update throws. Until ApplyPatches
 * has stored the source, every prefix lets the game's method run and the postfixes do nothing. Two
 * extra patches then handle building timers. One postfix moves construction forward on festival
 * days. A prefix and postfix pair on the location day update records the timers beforehand and
 * advances any that did not move.
 */
using System.Reflection;
using HarmonyLib;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;

namespace QuantumFarm;

internal static class HostSoloProgressionPatcher
{
    /// <summary>
    /// Shared by every static patch method. While it is null, nothing is skipped or repaired.
    /// </summary>
    private static IHostSoloModeApiSource? manager;

    public static void ApplyPatches(Harmony harmony, IHostSoloModeApiSource soloMode)
    {
        manager = soloMode;
        // Patches each concrete override, not just the base method, because an override that never
        // calls base would otherwise bypass the gate.
        PatchLocationMethodAndOverrides(harmony, nameof(GameLocation.DayUpdate), typeof(int));
        PatchLocationMethodAndOverrides(harmony, nameof(GameLocation.performTenMinuteUpdate), typeof(int));
        PatchLocationMethodAndOverrides(harmony, nameof(GameLocation.timeUpdate), typeof(int));
        PatchLocationMethodAndOverrides(harmony, nameof(GameLocation.passTimeForObjects), typeof(int));
        PatchLocationMethodAndOverrides(harmony, nameof(GameLocation.performGreenRainUpdate));
        PatchLocationMethodAndOverrides(harmony, nameof(GameLocation.performDayAfterGreenRainUpdate));
        PatchBuildingMethodAndOverrides(
            harmony,
            nameof(Building.dayUpdate),
            typeof(int));
        // A postfix still runs when a prefix has skipped the original, so BuildingDayUpdatePostfix
        // repeats both gates itself. It is attached only to Building.dayUpdate, not to overrides.
        MethodInfo buildingDayUpdate = AccessTools.Method(typeof(Building), nameof(Building.dayUpdate), new[] { typeof(int) })
            ?? throw new MissingMethodException(typeof(Building).FullName, nameof(Building.dayUpdate));
        harmony.Patch(
            buildingDayUpdate,
            postfix: new HarmonyMethod(typeof(HostSoloProgressionPatcher), nameof(BuildingDayUpdatePostfix)));
        // This pair is added on top of the LocationPrefix and finalizer that the
        // GameLocation.DayUpdate patch above already put on this method.
        MethodInfo locationDayUpdate = AccessTools.Method(typeof(GameLocation), nameof(GameLocation.DayUpdate), new[] { typeof(int) })
            ?? throw new MissingMethodException(typeof(GameLocation).FullName, nameof(GameLocation.DayUpdate));
        harmony.Patch(
            locationDayUpdate,
            prefix: new HarmonyMethod(typeof(ConstructionProgressRepairPatches), nameof(ConstructionProgressRepairPatches.Prefix)),
            postfix: new HarmonyMethod(typeof(ConstructionProgressRepairPatches), nameof(ConstructionProgressRepairPatches.Postfix)));
        PatchBuildingMethodAndOverrides(harmony, nameof(Building.performTenMinuteAction), typeof(int));

        MethodInfo animalDayUpdate = AccessTools.Method(
            typeof(FarmAnimal),
            nameof(FarmAnimal.dayUpdate),
            new[] { typeof(GameLocation) })
            ?? throw new MissingMethodException(typeof(FarmAnimal).FullName, nameof(FarmAnimal.dayUpdate));
        harmony.Patch(
            animalDayUpdate,
            prefix: new HarmonyMethod(typeof(HostSoloProgressionPatcher), nameof(FarmAnimalDayUpdatePrefix)));

        // Overnight lightning is not a location method, so its prefix opens the farm's progression
        // directly and reuses the location finalizer to close it.
        MethodInfo overnightLightning = AccessTools.Method(
            typeof(Utility),
            nameof(Utility.overnightLightning),
            new[] { typeof(int) })
            ?? throw new MissingMethodException(typeof(Utility).FullName, nameof(Utility.overnightLightning));
        harmony.Patch(
            overnightLightning,
            prefix: new HarmonyMethod(
                typeof(HostSoloProgressionPatcher),
                nameof(OvernightLightningPrefix)),
            finalizer: new HarmonyMethod(
                typeof(HostSoloProgressionPatcher),
                nameof(LocationFinalizer)));
    }

    /// <summary>
    /// DeclaredOnly finds only a method written on that exact type. Subclasses that merely inherit
    /// it give null, and OfType drops them. Only types in Building's own assembly are scanned.
    /// </summary>
    private static void PatchBuildingMethodAndOverrides(
        Harmony harmony,
        string methodName,
        params Type[] parameters)
    {
        HarmonyMethod prefix = new(typeof(HostSoloProgressionPatcher), nameof(BuildingPrefix));
        MethodInfo[] methods = typeof(Building).Assembly.GetTypes()
            .Where(type => typeof(Building).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => type.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null,
                parameters,
                null))
            .OfType<MethodInfo>()
            .Where(method => method is not null && !method.IsAbstract)
            .Distinct()
            .ToArray();
        // A missing signature fails at load time instead of leaving the update ungated.
        if (methods.Length == 0)
            throw new MissingMethodException(typeof(Building).FullName, methodName);

        foreach (MethodInfo method in methods)
            harmony.Patch(method, prefix: prefix);
    }

    private static void PatchLocationMethodAndOverrides(
        Harmony harmony,
        string methodName,
        params Type[] parameters)
    {
        HarmonyMethod prefix = new(typeof(HostSoloProgressionPatcher), nameof(LocationPrefix));
        HarmonyMethod finalizer = new(typeof(HostSoloProgressionPatcher), nameof(LocationFinalizer));
        MethodInfo[] methods = typeof(GameLocation).Assembly.GetTypes()
            .Where(type => typeof(GameLocation).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => type.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null,
                parameters,
                null))
            .OfType<MethodInfo>()
            .Where(method => method is not null && !method.IsAbstract)
            .Distinct()
            .ToArray();
        if (methods.Length == 0)
            throw new MissingMethodException(typeof(GameLocation).FullName, methodName);

        foreach (MethodInfo method in methods)
            harmony.Patch(method, prefix, null, null, finalizer);
    }

    /// <summary>
    /// __state is set only when the original will run, so the finalizer disposes exactly the scope
    /// opened here. When the update is skipped, the finalizer receives null.
    /// </summary>
    private static bool LocationPrefix(GameLocation __instance, ref IDisposable? __state)
    {
        // With no manager the comparison is null, which is not false, so the original runs.
        if (manager?.ShouldProgressLocation(__instance) == false)
            return false;

        __state = manager?.BeginLocationProgression(__instance);
        return true;
    }

    private static bool OvernightLightningPrefix(ref IDisposable? __state)
    {
        __state = manager?.BeginLocationProgression(Game1.getFarm());
        return true;
    }

    /// <summary>
    /// Harmony runs this whether or not the original threw. Returning __exception unchanged keeps
    /// any failure thrown after the scope is closed.
    /// </summary>
    private static Exception? LocationFinalizer(Exception? __exception, IDisposable? __state)
    {
        __state?.Dispose();
        return __exception;
    }

    private static bool BuildingPrefix(Building __instance)
    {
        GameLocation? location = __instance?.GetParentLocation();
        // A null building passes row -1. A missing manager allows the update.
        return manager?.ShouldProgressMainFarmTile(location, __instance?.tileY.Value ?? -1) ?? true;
    }

    private static void BuildingDayUpdatePostfix(Building __instance, int dayOfMonth)
    {
        if (__instance is null || manager?.IsActive != true)
            return;

        // Falls back to searching every location's building list when the building reports no
        // parent.
        GameLocation? location = __instance.GetParentLocation()
            ?? Game1.locations?.FirstOrDefault(
                candidate => candidate?.buildings?.Contains(__instance) == true);
        if (location is null
            || !manager.ShouldProgressLocation(location)
            || !manager.ShouldProgressMainFarmTile(location, __instance.tileY.Value))
        {
            return;
        }

        if (!RepeatingConstructionPolicy.ShouldAdvanceOnFestival(
            manager.IsActive,
            Utility.isFestivalDay(dayOfMonth, Game1.season),
            Game1.isGreenRain && Game1.year <= 1,
            __instance.daysOfConstructionLeft.Value,
            __instance.daysUntilUpgrade.Value))
            return;

        // Construction is handled before an upgrade. An upgrade advances only once no construction
        // days remain. A count of 1 finishes the work instead of dropping to 0, while 3 would
        // become 2.
        if (__instance.daysOfConstructionLeft.Value > 0)
        {
            if (__instance.daysOfConstructionLeft.Value == 1)
                __instance.FinishConstruction(false);
            else
                __instance.daysOfConstructionLeft.Value--;
        }
        else if (__instance.daysUntilUpgrade.Value > 0)
        {
            if (__instance.daysUntilUpgrade.Value == 1)
                __instance.FinishConstruction(false);
            else
                __instance.daysUntilUpgrade.Value--;
        }
    }

    /// <summary>
    /// A null environment lets the animal update run. A null manager makes the comparison true,
    /// which also allows it.
    /// </summary>
    private static bool FarmAnimalDayUpdatePrefix(GameLocation? environment) =>
        environment is null || manager?.ShouldProgressLocation(environment) != false;

    /// <summary>Records pending construction before a location's day update and advances
    /// any building whose construction or upgrade timer did not move during that update.</summary>
    private static class ConstructionProgressRepairPatches
    {
        /// <summary>
        /// Holds the timer values from before the update, so the postfix can tell whether they
        /// moved.
        /// </summary>
        internal sealed record ConstructionSnapshot(
            Building Building,
            int ConstructionDays,
            int UpgradeDays);

        internal static void Prefix(GameLocation __instance, out List<ConstructionSnapshot>? __state)
        {
            // Only buildings with a pending timer are recorded. An inactive mode yields null,
            // which makes Postfix return at once.
            __state = manager?.IsActive == true
                ? __instance.buildings.Where(building => building.daysOfConstructionLeft.Value > 0
                    || building.daysUntilUpgrade.Value > 0)
                    .Select(building => new ConstructionSnapshot(
                        building,
                        building.daysOfConstructionLeft.Value,
                        building.daysUntilUpgrade.Value))
                    .ToList()
                : null;
        }

        internal static void Postfix(GameLocation __instance, int dayOfMonth,
            List<ConstructionSnapshot>? __state)
        {
            if (__state is null || manager?.IsActive != true || !__instance.buildings.Any())
                return;

            // Computed once per location, since the values do not change between buildings.
            bool progressThisLocation = manager.ShouldProgressLocation(__instance);
            bool festivalDay = Utility.isFestivalDay(dayOfMonth, Game1.season);
            bool greenRainFirstDay = Game1.isGreenRain && Game1.year <= 1;
            foreach (ConstructionSnapshot snapshot in __state)
            {
                Building building = snapshot.Building;
                // Skips buildings removed during the update, buildings on rows the manager
                // excludes, and cases the policy rejects after comparing the before and after
                // timers.
                if (!__instance.buildings.Contains(building)
                    || !manager.ShouldProgressMainFarmTile(__instance, building.tileY.Value)
                    || !RepeatingConstructionPolicy.ShouldRepairStalledOrdinaryDay(
                        manager.IsActive,
                        progressThisLocation,
                        festivalDay,
                        greenRainFirstDay,
                        snapshot.ConstructionDays,
                        snapshot.UpgradeDays,
                        building.daysOfConstructionLeft.Value,
                        building.daysUntilUpgrade.Value))
                {
                    continue;
                }

                // After the timer is advanced, the location's builder counters are refreshed to
                // match it.
                RepeatingConstructionRecoveryManager.AdvanceOneConstructionDay(building);
                RepeatingConstructionRecoveryManager.RefreshBuilderCounters(__instance, building);
                ModEntry.Log(
                    $"Recovered stalled repeating-day construction for {building.buildingType.Value} at {__instance.NameOrUniqueName} ({building.tileX.Value}, {building.tileY.Value}).",
                    LogLevel.Info);
            }
        }
    }
}
