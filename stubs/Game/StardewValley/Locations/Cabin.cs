// Stand-in for the game's farmhand cabins.
namespace StardewValley.Locations
{
    public partial class Cabin : FarmHouse { }
}
