/*
 * Takes over placement of `(BC)238` objects. Outside a Farm it shows the game's farm-only message
 * and refuses; on a Farm it places one copy on a free, empty tile with the placer as owner, always
 * skipping vanilla placement.
 */
using StardewValley;
using HarmonyLib;
using Microsoft.Xna.Framework;
using QuantumFarm;
using Object = StardewValley.Object;

namespace FinallyObelisks;

[HarmonyPatch(typeof(Object), "placementAction")]
public static class PlacementActionPatch
{
    private static bool Prefix(
        Object __instance,
        GameLocation location,
        int x,
        int y,
        Farmer who,
        ref bool __result)
    {
        if (__instance.QualifiedItemId != "(BC)238")
            return true;

        if (location is not Farm)
        {
            Game1.showRedMessage(Game1.content.LoadString("Strings\\StringsFromCSFiles:OnlyPlaceOnFarm"));
            __result = false;
            return false;
        }

        // `x` and `y` are pixels, converted to a tile by integer division. With a tile size of 64,
        // (130, 70) becomes tile (2, 1).
        Vector2 tileLocation = new Vector2(x / Game1.tileSize, y / Game1.tileSize);
        if (!location.CanItemBePlacedHere(tileLocation, false, CollisionMask.All, CollisionMask.All & ~CollisionMask.Characters)
            || location.objects.ContainsKey(tileLocation))
        {
            __result = false;
            return false;
        }

        Object obj = (Object)__instance.getOne();
        obj.TileLocation = tileLocation;
        // A null `who` leaves the owner as 0.
        obj.owner.Value = who?.UniqueMultiplayerID ?? 0L;
        location.objects.Add(tileLocation, obj);
        location.playSound("woodyStep");

        __result = true;
        return false;
    }
}
