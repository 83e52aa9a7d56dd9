// Stand-in for the game's wild tree data (Data/WildTrees).
namespace StardewValley.GameData.WildTrees
{
    public partial class WildTreeData
    {
        public string? SeedItemId { get; set; }
    }
}
