// Stand-in for the game's stable: the building that keeps a horse.
namespace StardewValley.Buildings
{
    public partial class Stable : Building { }
}
