// Stand-in for the game's tools: the held tool types that farmhands use and check for.
namespace StardewValley.Tools
{
    public partial class Hoe : Tool { }
    public partial class WateringCan : Tool { }
    public partial class MeleeWeapon : Tool { }
    public partial class FishingRod : Tool { }
}
