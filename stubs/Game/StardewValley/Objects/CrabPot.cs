// Stand-in for the game's crab pots.
namespace StardewValley.Objects
{
    public partial class CrabPot : Object { }
}
