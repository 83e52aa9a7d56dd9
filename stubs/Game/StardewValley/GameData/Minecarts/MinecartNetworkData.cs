// Stand-in for the game's minecart data (StardewValley.GameData.Minecarts namespace, imported by QuantumCarpentry).
namespace StardewValley.GameData.Minecarts
{
    public partial class MinecartNetworkData { }
}
