// Stand-in for the game's players: skills, professions, team and the records HomesteadFarmhands updates.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Inventories;
using StardewValley.SpecialOrders;

namespace StardewValley
{
    public partial class Farmer
    {
        public const int gatherer = 13;
        public const int botanist = 16;

        public readonly Dictionary<string, int[]> fishCaught = new();

        public int FarmingLevel => this.farmingLevel.Value;
        public int ForagingLevel => this.foragingLevel.Value;

        public void caughtFish(string itemId, int size, bool from_fish_pond = false, int numberCaught = 1)
        {
            int[] record = this.fishCaught.TryGetValue(itemId, out int[]? old) ? old : new int[2];
            record[0] += numberCaught;
            record[1] = Math.Max(record[1], size);
            this.fishCaught[itemId] = record;
        }
    }

    public partial class FarmerTeam
    {
        public readonly NetCollection<SpecialOrder> specialOrders = new();
        public readonly NetStringDictionary<Inventory, NetRef<Inventory>> globalInventories = new();
        public readonly NetBool useSeparateWallets = new();
    }
}

namespace StardewValley.SpecialOrders
{
    public partial class SpecialOrder
    {
        public Action<Farmer, Item>? onItemCollected;
    }
}
