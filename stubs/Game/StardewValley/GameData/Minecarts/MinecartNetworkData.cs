// Stand-in for the game's minecart data (StardewValley.GameData.Minecarts namespace, imported by 002).
namespace StardewValley.GameData.Minecarts
{
    public partial class MinecartNetworkData { }
}
