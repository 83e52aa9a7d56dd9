// Stand-in for the game's item inventories.
namespace StardewValley.Inventories
{
    public partial class Inventory { }
}
