// Stand-in for the game's tokenizable strings (StardewValley.TokenizableStrings namespace, imported by 002).
namespace StardewValley.TokenizableStrings
{
    public static partial class TokenParser { }
}
