// Stand-in for Fjord Automation (garnovex.FjordAutomation): Fjord Relay devices move one stack a tick from the chest a sender faces to the chest a receiver on its channel faces; Fjord Pathway floors join chests into a workbench's network.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using Object = StardewValley.Object;

namespace FjordAutomation
{
    public class ModEntry : Mod
    {
        private readonly Api api = new();

        public override void Entry(IModHelper helper)
        {
            helper.Events.GameLoop.UpdateTicked += (_, _) => this.api.Update();
        }

        public override object GetApi() => this.api;
    }

    /// <summary>The API that mods reach through the mod registry; only the members the parts call.</summary>
    public class Api
    {
        private const string RelayId = "(BC)garnovex.FjordAutomation_Relay", PathwayFloorId = "garnovex.FjordAutomation_PathwayFloor";
        private const string Prefix = "garnovex.FjordAutomation/RelayDevice/", StoreItemsKey = "garnovex.FjordAutomation/StoreItems", TakeItemsKey = "garnovex.FjordAutomation/TakeItems";
        private static readonly string[] Roles = { "Sender", "Receiver" }, Channels = { "Red", "Orange" }, Directions = { "Up", "Right", "Down", "Left" };
        private static readonly Vector2[] Offsets = { new(0, -1), new(1, 0), new(0, 1), new(-1, 0) };
        private readonly HashSet<GameLocation> reloads = new();
        private readonly Dictionary<GameLocation, Object[]> devices = new();

        public void QueueReload(GameLocation location) => this.reloads.Add(location);

        public List<Chest> GetChestsInNetwork(GameLocation location, Vector2 workbenchPosition)
        {
            var chests = new List<Chest>();
            var seen = new HashSet<Vector2> { workbenchPosition };
            var open = new Queue<Vector2>(new[] { workbenchPosition });
            while (open.Count > 0)
            {
                Vector2 tile = open.Dequeue();
                foreach (Vector2 next in Offsets.Select(offset => tile + offset).Where(seen.Add))
                {
                    if (location.Objects.TryGetValue(next, out Object? obj) && obj is Chest chest)
                        chests.Add(chest);
                    else if (!(location.terrainFeatures.TryGetValue(next, out TerrainFeature? feature) && feature is Flooring floor && floor.whichFloor.Value == PathwayFloorId))
                        continue;
                    open.Enqueue(next);
                }
            }
            return chests;
        }

        public bool ConfigureRelayDevice(GameLocation location, Vector2 tile, int role, int channel, int direction, long ownerId)
        {
            if (!location.Objects.TryGetValue(tile, out Object? device) || device.QualifiedItemId != RelayId || role is < 0 or > 1 || channel is < 0 or > 1 || direction is < 0 or > 3 || ownerId == 0)
                return false;
            device.modData[Prefix + "Schema"] = "3";
            device.modData[Prefix + "Role"] = Roles[role];
            device.modData[Prefix + "Channel"] = Channels[channel];
            device.modData[Prefix + "Direction"] = Directions[direction];
            device.modData[Prefix + "OwnerId"] = ownerId.ToString();
            return true;
        }

        public IDictionary<string, string> GetRelayDevice(GameLocation location, Vector2 tile)
        {
            if (!location.Objects.TryGetValue(tile, out Object? device) || device.QualifiedItemId != RelayId)
                return new Dictionary<string, string> { ["State"] = "MISSING" };
            var result = new[] { "Role", "Channel", "Direction", "OwnerId" }.Where(key => device.modData.ContainsKey(Prefix + key)).ToDictionary(key => key, key => device.modData[Prefix + key]);
            result["State"] = device.modData.GetValueOrDefault(Prefix + "Schema") != "3" ? "UNCONFIGURED" : FacedChest(location, device) == null ? "NO_CHEST" : "READY";
            return result;
        }

        /// <summary>Reloads the queued locations' devices, then moves one stack from each sender's chest to a receiver's chest on the same channel and owner.</summary>
        internal void Update()
        {
            foreach (GameLocation location in this.reloads)
                this.devices[location] = location.Objects.Values.Where(obj => obj.QualifiedItemId == RelayId && obj.modData.GetValueOrDefault(Prefix + "Schema") == "3").ToArray();
            this.reloads.Clear();
            var all = this.devices.SelectMany(pair => pair.Value.Select(device => (Location: pair.Key, Device: device))).ToArray();
            foreach (var sender in all.Where(entry => entry.Device.modData[Prefix + "Role"] == "Sender"))
            {
                if (FacedChest(sender.Location, sender.Device) is not { } source || source.modData.GetValueOrDefault(TakeItemsKey) == "false" || source.Items.FirstOrDefault(item => item != null) is not { } stack)
                    continue;
                foreach (var receiver in all.Where(entry => entry.Device.modData[Prefix + "Role"] == "Receiver" && entry.Device.modData[Prefix + "Channel"] == sender.Device.modData[Prefix + "Channel"] && entry.Device.modData[Prefix + "OwnerId"] == sender.Device.modData[Prefix + "OwnerId"]))
                {
                    if (FacedChest(receiver.Location, receiver.Device) is not { } target || target.modData.GetValueOrDefault(StoreItemsKey) == "false")
                        continue;
                    source.Items.Remove(stack);
                    if (target.addItem(stack) is { } left)
                        source.Items.Add(left);
                    source.clearNulls();
                    break;
                }
            }
        }

        private static Chest? FacedChest(GameLocation location, Object device)
            => location.Objects.GetValueOrDefault(device.TileLocation + Offsets[Array.IndexOf(Directions, device.modData.GetValueOrDefault(Prefix + "Direction"))]) as Chest;
    }
}
