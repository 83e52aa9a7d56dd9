/*
 * Gives the tint color for each slime egg tier, with tiger and any unlisted value using white.
 */
using Microsoft.Xna.Framework;

namespace QuantumFarm;

internal static class SlimeResidentVisual
{
    internal static Color GetTierTint(SlimeEggTier tier) => tier switch
    {
        SlimeEggTier.Green => new Color(46, 228, 27),
        SlimeEggTier.Blue => new Color(46, 179, 228),
        SlimeEggTier.Red => new Color(228, 27, 46),
        SlimeEggTier.Purple => Color.BlueViolet,
        SlimeEggTier.Tiger => Color.White,
        _ => Color.White
    };
}
