// Stand-in for the game's monsters: the green slime kept in slime hutches.
namespace StardewValley.Monsters
{
    public partial class Monster : NPC { }

    public partial class GreenSlime : Monster { }
}
