// Stand-in for the game's tools QuantumFarm names: the hoe it patches, axe, wand and the fishing rod's treasure callback.
using System.Runtime.CompilerServices;

namespace StardewValley.Tools
{
    public partial class Hoe : Tool
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who) => base.DoFunction(location, x, y, power, who);
    }

    public partial class Axe : Tool { }

    public partial class Wand : Tool
    {
        /// <summary>The return scepter takes the player home, in front of the farmhouse.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void wandWarpForReal()
        {
            Microsoft.Xna.Framework.Point door = Game1.getFarm().GetMainFarmHouseEntry();
            Game1.warpFarmer("Farm", door.X, door.Y, false);
        }
    }

    public partial class FishingRod : Tool
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void openTreasureMenuEndFunction(int remainingFish) => Game1.player.gainExperience(Farmer.luckSkill, 10);
    }
}
