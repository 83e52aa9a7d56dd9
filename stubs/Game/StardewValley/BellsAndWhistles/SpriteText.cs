// Stand-in for the game's sprite-font text drawing.
namespace StardewValley.BellsAndWhistles
{
    public partial class SpriteText { }
}
