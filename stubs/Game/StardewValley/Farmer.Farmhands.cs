// Stand-in for the game's players: skills, professions, team and the records HomesteadFarmhands updates.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Inventories;
using StardewValley.SpecialOrders;

namespace StardewValley
{
    public partial class Farmer
    {
        public const int farmingSkill = 0;
        public const int fishingSkill = 1;
        public const int foragingSkill = 2;
        public const int gatherer = 13;
        public const int botanist = 16;

        public readonly NetIntList professions = new();
        public readonly NetCollection<int> experiencePoints = new(new int[6]);
        public readonly Dictionary<string, int[]> fishCaught = new();
        public FarmerTeam team => FarmerTeam.Shared;

        public int FarmingLevel => GetLevel(this.experiencePoints[farmingSkill]);
        public int ForagingLevel => GetLevel(this.experiencePoints[foragingSkill]);

        /// <summary>
        /// Levels here come straight from experience against these thresholds: 800 xp passes 100,
        /// 380 and 770, so it gives 3. The game instead reads the stored level plus buffs.
        /// </summary>
        private static int GetLevel(int xp) => new[] { 100, 380, 770, 1300, 2150, 3300, 4800, 6900, 10000, 15000 }.Count(step => xp >= step);

        /// <summary>
        /// Unlike the game, this only adds the experience and queues no level-ups in newLevels.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void gainExperience(int which, int howMuch) => this.experiencePoints[which] += which == luckSkill ? 0 : howMuch;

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
        public static FarmerTeam Shared { get; set; } = new();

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
