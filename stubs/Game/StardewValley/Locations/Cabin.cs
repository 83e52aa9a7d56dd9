// Stand-in for the game's cabins (farmhand homes).
namespace StardewValley.Locations
{
    public partial class Cabin : FarmHouse
    {
        public Cabin() { }
        public Cabin(string mapPath, string name) : base(mapPath, name) { }
    }
}
