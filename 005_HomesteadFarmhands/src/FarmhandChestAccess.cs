/*
 * Reports, without changing anything, whether lodge chests and machines are still in motion. A
 * chest counts as busy when its mutex is locked or InventoryReplication says it is not settled.
 */
namespace HomesteadFarmhands;

using StardewValley;
using StardewValley.Objects;

/// <summary>
/// Display-only observers for farmhand-owned chests and machines.
/// </summary>
internal static class FarmhandChestAccess
{
    /// <summary>
    /// A null chest is never busy.
    /// </summary>
    internal static bool IsBusy(Chest chest) =>
        chest is not null &&
        (chest.GetMutex().IsLocked() || !DalroVel.Multiplayer.InventoryReplication.IsSettled(chest));

    /// <summary>
    /// Any one unsettled output field makes the machine pending, and crab pots also check their
    /// bait.
    /// </summary>
    internal static bool IsOutputPending(StardewValley.Object machine) =>
        !DalroVel.Multiplayer.InventoryReplication.IsSettled(machine.heldObject) ||
        !DalroVel.Multiplayer.InventoryReplication.IsSettled(machine.readyForHarvest) ||
        !DalroVel.Multiplayer.InventoryReplication.IsSettled(machine.owner) ||
        !DalroVel.Multiplayer.InventoryReplication.IsSettled(machine.lastInputItem) ||
        !DalroVel.Multiplayer.InventoryReplication.IsSettled(machine.lastOutputRuleId) ||
        (machine is StardewValley.Objects.CrabPot pot &&
         !DalroVel.Multiplayer.InventoryReplication.IsSettled(pot.bait));
}
