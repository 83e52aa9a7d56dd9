// Stand-in for the game's monsters.
namespace StardewValley.Monsters
{
    public partial class Monster : NPC { }
}
