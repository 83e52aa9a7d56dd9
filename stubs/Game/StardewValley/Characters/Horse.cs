// Stand-in for the game's horses.
namespace StardewValley.Characters
{
    public partial class Horse : NPC { }
}
