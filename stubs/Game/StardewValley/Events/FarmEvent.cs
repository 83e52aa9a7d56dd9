// Stand-in for the game's overnight farm events.
namespace StardewValley.Events
{
    public partial interface FarmEvent { }
}
