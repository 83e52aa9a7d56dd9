// Stand-in for the game's constant tables.
namespace StardewValley.Constants
{
    public static partial class ContextTags { }
}
