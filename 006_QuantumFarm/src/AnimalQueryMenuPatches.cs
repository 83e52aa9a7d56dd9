/*
 * Replaces a click on the move-home button with opening the matrix when an animal isn't already
 * moving and Manager uses homestead placement for this menu; it returns false then and true
 * otherwise.
 */
using StardewValley;
using StardewValley.Menus;
using StardewValley.Locations;

namespace QuantumFarm;

internal static class AnimalQueryMenuPatches
{
    /// <summary>
    /// While this is unset, every click returns true.
    /// </summary>
    internal static AnimalRelocationManager? Manager { private get; set; }

    internal static bool ReceiveLeftClickPrefix(AnimalQueryMenu __instance, int x, int y)
    {
        if (__instance.movingAnimal || Manager?.UsesHomesteadPlacement(__instance) != true || __instance.moveHomeButton?.containsPoint(x, y) != true)
            return true;

        Manager.OpenMatrix(__instance);
        return false;
    }
}
