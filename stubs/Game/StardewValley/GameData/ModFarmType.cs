// Stand-in for the game's additional farm type data (Data/AdditionalFarms).
namespace StardewValley.GameData
{
    public partial class ModFarmType { }
}
