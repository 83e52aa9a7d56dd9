// Stand-in for the game's fruit tree data model.
namespace StardewValley.GameData.FruitTrees
{
    public partial class FruitTreeData { }
}
