// Stand-in for the game's big craftable data (Data/BigCraftables).
namespace StardewValley.GameData.BigCraftables
{
    public partial class BigCraftableData { }
}
