// Stand-in for the game's parsed item data.
namespace StardewValley.ItemTypeDefinitions
{
    public partial class ParsedItemData
    {
        public string DisplayName => this.InternalName;
        public bool IsErrorItem { get; init; }
    }
}
