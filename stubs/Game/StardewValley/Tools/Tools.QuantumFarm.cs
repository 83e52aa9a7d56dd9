// Stand-in for the game's tools the parts name: hoe, axe, wand and fishing rod.
namespace StardewValley.Tools
{
    public partial class Hoe : Tool { }

    public partial class Axe : Tool { }

    public partial class Wand : Tool { }

    public partial class FishingRod : Tool { }
}
