// Stand-in for the game's chests: a placed big craftable holding an inventory.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Inventories;

namespace StardewValley.Objects
{
    public partial class Chest
    {
        public enum SpecialChestTypes { None, MiniShippingBin, JunimoChest, AutoLoader, Enricher, BigChest }

        public readonly NetBool fridge = new();

        public Chest() { }

        public Chest(bool playerChest, Vector2 tileLocation, string itemId = "130") : base(tileLocation, itemId) { }

        public Inventory Items { get; } = new();
        public SpecialChestTypes SpecialChestType { get; set; }
    }
}
