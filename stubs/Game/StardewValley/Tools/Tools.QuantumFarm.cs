// Stand-in for the game's tools QuantumFarm names: the hoe it patches, axe, wand and the fishing rod's treasure callback.
using System.Runtime.CompilerServices;

namespace StardewValley.Tools
{
    public partial class Hoe : Tool
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoFunction(GameLocation location, int x, int y, int power, Farmer who) { }
    }

    public partial class Axe : Tool { }

    public partial class Wand : Tool { }

    public partial class FishingRod : Tool
    {
        public void openTreasureMenuEndFunction(int remainingFish) { }
    }
}
