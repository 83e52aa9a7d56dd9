// Stand-in for the game's path finding.
namespace StardewValley.Pathfinding
{
    public partial class PathFindController { }
}
