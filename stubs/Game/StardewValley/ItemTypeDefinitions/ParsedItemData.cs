// Stand-in for the game's parsed item data.
namespace StardewValley.ItemTypeDefinitions
{
    public partial class ParsedItemData { }
}
