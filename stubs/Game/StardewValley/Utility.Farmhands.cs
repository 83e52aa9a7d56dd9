// Stand-in for the game's utility methods and item registry lookups that HomesteadFarmhands uses.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.ItemTypeDefinitions;

namespace StardewValley
{
    public static partial class Utility
    {
        /// <summary>
        /// The seeds are summed modulo int.MaxValue here, so sequences differ from the game's,
        /// which hashes the seeds together.
        /// </summary>
        public static Random CreateRandom(double seedA, double seedB = 0, double seedC = 0, double seedD = 0, double seedE = 0)
            => new((int)((seedA % int.MaxValue + seedB % int.MaxValue + seedC % int.MaxValue + seedD % int.MaxValue + seedE % int.MaxValue) % int.MaxValue));

        public static Random CreateDaySaveRandom(double seedA = 0, double seedB = 0, double seedC = 0)
            => CreateRandom(Game1.stats.DaysPlayed, Game1.uniqueIDForThisGame / 2, seedA, seedB, seedC);

        public static Vector2 snapDrawPosition(Vector2 draw_position) => new((int)draw_position.X, (int)draw_position.Y);

        /// <summary>Adds an item to a list's stacks and free slots within its capacity; returns what didn't fit.</summary>
        public static Item? addItemToThisInventoryList(Item i, IList<Item> list, int listMaxSpace = -1)
        {
            foreach (Item stack in list.Where(s => s != null && s.canStackWith(i)))
            {
                int moved = Math.Min(i.Stack, stack.maximumStackSize() - stack.Stack);
                stack.Stack += moved;
                i.Stack -= moved;
                if (i.Stack <= 0)
                    return null;
            }
            int empty = list.IndexOf(null!);
            if (empty >= 0)
                list[empty] = i;
            else if (listMaxSpace < 0 || list.Count < listMaxSpace)
                list.Add(i);
            else
                return i;
            return null;
        }
    }

    public static partial class ItemRegistry
    {
        public static ParsedItemData? GetData(string itemId)
        {
            Item item = Create(itemId);
            return new ParsedItemData(item.QualifiedItemId, item.Name);
        }
    }
}

namespace StardewValley.ItemTypeDefinitions
{
    public partial class ParsedItemData(string qualifiedItemId, string internalName)
    {
        public string QualifiedItemId => qualifiedItemId;
        public string InternalName => internalName;
        /// <summary>
        /// A blank 16×16 texture and a fixed source rectangle here, not the item's sprite sheet and
        /// sprite position.
        /// </summary>
        public Texture2D GetTexture() => TextureFactory.Create(16, 16);
        public Rectangle GetSourceRect(int offset = 0, int? spriteIndex = null) => new(0, 0, 16, 16);
    }
}

namespace StardewValley.Menus
{
    public partial class CarpenterMenu
    {
        public BlueprintEntry Blueprint = null!;

        public partial class BlueprintEntry(string id)
        {
            public string Id => id;
        }
    }
}
