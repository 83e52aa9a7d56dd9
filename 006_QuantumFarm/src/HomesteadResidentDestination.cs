/*
 * Target building for moving a resident, with TankIndex defaulting to -1.
 */
namespace QuantumFarm;

internal sealed record HomesteadResidentDestination(StardewValley.Buildings.Building Building, int TankIndex = -1);
