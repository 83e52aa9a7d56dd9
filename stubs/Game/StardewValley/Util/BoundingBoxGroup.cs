// Stand-in for the game's utility classes.
namespace StardewValley.Util
{
    public partial class BoundingBoxGroup { }
}
