/*
 * Names five slime egg tiers, from Green through Tiger.
 */
namespace QuantumFarm;

internal enum SlimeEggTier
{
    Green,
    Blue,
    Red,
    Purple,
    Tiger
}
