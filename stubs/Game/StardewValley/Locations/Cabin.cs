// Stand-in for the game's farmhand cabins.
namespace StardewValley.Locations
{
    public partial class Cabin : FarmHouse
    {
        public Cabin() { }

        public Cabin(string mapPath, string name) : base(mapPath, name) { }
    }
}
