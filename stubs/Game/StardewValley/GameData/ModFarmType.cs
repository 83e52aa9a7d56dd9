// Stand-in for the game's custom farm type data (StardewValley.GameData namespace).
namespace StardewValley.GameData
{
    public partial class ModFarmType { }
}
