// Stand-in for the game's tools: the held tool types that farmhands use and check for.
namespace StardewValley
{
    public partial class Tool : Item
    {
        public override string TypeDefinitionId => "(T)";
        public override Item getOne() => (Item)this.MemberwiseClone();
    }
}

namespace StardewValley.Tools
{
    public partial class Hoe : Tool { }
    public partial class WateringCan : Tool { }
    public partial class MeleeWeapon : Tool { }
    public partial class FishingRod : Tool { }
}
