// Stand-in for the game's pickaxe, the class Data/Tools names for the Prismatic Pickaxe.
namespace StardewValley.Tools
{
    public partial class Pickaxe : Tool { }
}
