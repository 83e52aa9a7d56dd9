/*
 * Keeps homestead ownership, stored under prefixed modData keys, in step with the eligible
 * farmers, on the main player only. AssignHomes clears stale owners, then gives each farmer a home
 * and a main-farm plot. Reconcile runs its callback only when the roster changed.
 */
namespace QuantumFarm;

internal sealed class HomesteadPlayerRoster {
    /// <summary>
    /// Multiplayer ID to name from the last Reconcile that ran its callback; it is null until then,
    /// so the first call always runs it.
    /// </summary>
    private Dictionary<long, string>? applied;

    /// <summary>
    /// Dedicated-server hosts, unclaimed farmhand slots and unnamed farmers never get a homestead.
    /// </summary>
    internal static bool IsEligible(StardewValley.Farmer? farmer) => farmer is not null && !farmer.IsDedicatedPlayer && !farmer.isUnclaimedFarmhand && !string.IsNullOrWhiteSpace(farmer.Name);

    internal static List<StardewValley.Farmer> AssignHomes(IReadOnlyList<StardewValley.GameLocation> homesteads, string prefix, string defaultAccess, Func<StardewValley.GameLocation, int> getIndex) {
        List<StardewValley.Farmer> unassigned = [];
        if (!StardewModdingAPI.Context.IsMainPlayer) return unassigned;
        string ownerKey = prefix + "OwnerId";
        string nameKey = prefix + "OwnerName";
        string accessKey = prefix + "AccessLevel";
        // Farmers are deduplicated by ID, and the host comes first so it claims a home before the
        // others, who follow by name ignoring case.
        List<StardewValley.Farmer> eligible = StardewValley.Game1.getAllFarmers().Where(IsEligible).GroupBy(farmer => farmer.UniqueMultiplayerID).Select(group => group.First()).OrderBy(farmer => farmer.UniqueMultiplayerID == StardewValley.Game1.MasterPlayer.UniqueMultiplayerID ? 0 : 1).ThenBy(farmer => farmer.Name, StringComparer.OrdinalIgnoreCase).ToList();
        HashSet<string> live = eligible.Select(farmer => farmer.UniqueMultiplayerID.ToString()).ToHashSet();
        HashSet<string> kept = [];
        string? GetOwnerId(StardewValley.GameLocation location) => location.modData.TryGetValue(ownerKey, out string? id) ? id : null;
        foreach (StardewValley.GameLocation home in homesteads.OrderBy(getIndex)) {
            string? id = GetOwnerId(home);
            // In index order, the first homestead naming a live owner keeps it, while later
            // duplicates and departed owners lose all three keys.
            if (id is not null && (!live.Contains(id) || !kept.Add(id))) {
                home.modData.Remove(ownerKey);
                home.modData.Remove(nameKey);
                home.modData.Remove(accessKey);
            }
        }
        foreach (StardewValley.Farmer worldPlayer in eligible) {
            string owner = worldPlayer.UniqueMultiplayerID.ToString();
            int nativeSlot = MainFarmHomeSlots.GetOwnedPlot(StardewValley.Game1.getFarm(), worldPlayer, prefix + "MainFarmPlot");
            StardewValley.GameLocation? stored = homesteads.FirstOrDefault(location => getIndex(location) == nativeSlot);
            // The farmer's existing homestead wins, then the one matching their main-farm plot if
            // it is unowned, then the first unowned one in list order.
            StardewValley.GameLocation? home = homesteads.FirstOrDefault(location => GetOwnerId(location) == owner) ?? (stored is not null && GetOwnerId(stored) is null ? stored : null) ?? homesteads.FirstOrDefault(location => GetOwnerId(location) is null);
            if (home is null) {
                unassigned.Add(worldPlayer);
                continue;
            }
            home.modData[ownerKey] = owner;
            home.modData[nameKey] = worldPlayer.Name;
            if (!home.modData.ContainsKey(accessKey)) home.modData[accessKey] = defaultAccess;
            if (!MainFarmPlotAssignment.TryGet(worldPlayer, out _)) {
                // Native slot 5 is used as is, while 0 or 13 falls back to 1 for the host or to
                // the homestead's index for others.
                int assignedSlot = nativeSlot is >= 1 and <= 12 ? nativeSlot : worldPlayer.IsMainPlayer ? 1 : getIndex(home);
                MainFarmPlotAssignment.Set(worldPlayer, assignedSlot);
            }
        }
        return unassigned;
    }

    internal bool Reconcile(Action reconcile) {
        if (!StardewModdingAPI.Context.IsMainPlayer || !StardewModdingAPI.Context.IsWorldReady) return false;
        Dictionary<long, string> current = StardewValley.Game1.getAllFarmers().Where(IsEligible).GroupBy(farmer => farmer.UniqueMultiplayerID).ToDictionary(group => group.Key, group => group.First().Name);
        // Joins, leaves and renames all count as a change.
        if (applied is not null && current.Count == applied.Count && current.All(entry => applied.TryGetValue(entry.Key, out string? name) && name == entry.Value)) return false;
        reconcile();
        // This runs only after the callback returns, so a throwing callback is retried on the next
        // call.
        applied = current;
        return true;
    }
}
