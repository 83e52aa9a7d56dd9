// Stand-in for the game's animal house interiors (coops, barns) and the slime hutch.
namespace StardewValley
{
    public partial class AnimalHouse : GameLocation
    {
        public AnimalHouse() { }
        public AnimalHouse(string mapPath, string name) : base(mapPath, name) { }
    }

    public partial class SlimeHutch : GameLocation
    {
        public SlimeHutch() { }
        public SlimeHutch(string mapPath, string name) : base(mapPath, name) { }
    }
}
