// Stand-in for the game's green slimes kept in slime hutches.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.Monsters
{
    public partial class GreenSlime : Monster
    {
        public readonly NetColor color = new(Color.Lime);
        public readonly NetInt ageUntilFullGrown = new(), specialNumber = new();
        public readonly NetBool cute = new(true), prismatic = new();
    }
}
