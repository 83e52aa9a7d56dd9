// Stand-in for the game's green slimes kept in slime hutches.
namespace StardewValley.Monsters
{
    public partial class GreenSlime : Monster { }
}
