// Stand-in for the game's extension methods.
namespace StardewValley.Extensions
{
    public static partial class CollectionExtensions { }
}
