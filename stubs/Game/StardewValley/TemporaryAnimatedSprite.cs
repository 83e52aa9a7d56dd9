// Stand-in for the game's short-lived sprites.
namespace StardewValley
{
    public partial class TemporaryAnimatedSprite { }
}
