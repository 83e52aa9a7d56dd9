// Stand-in for the game's chests: whether a chest is a fridge.
using Netcode;

namespace StardewValley.Objects
{
    public partial class Chest
    {
        public readonly NetBool fridge = new();
    }
}
