// Stand-in for the game's trinkets.
namespace StardewValley.Objects.Trinkets
{
    public partial class Trinket : Object { }
}
