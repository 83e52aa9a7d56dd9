// Stand-in for the game's item iteration context (StardewValley.Internal namespace).
namespace StardewValley.Internal
{
    public partial struct ForEachItemContext { }
}
