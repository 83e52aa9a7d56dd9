// Stand-in for the game's tokenizable strings (StardewValley.TokenizableStrings namespace, imported by QuantumCarpentry).
namespace StardewValley.TokenizableStrings
{
    public static partial class TokenParser { }
}
