/*
 * Tracks which warp the local player started, so that later code can tell whether a
 * Game1.warpFarmer call came from a particular door, from wandWarpForReal, or from one specific
 * totem. Prefixes on Farmer.warpFarmer, Wand.wandWarpForReal and Object.totemWarpForReal each save
 * the previous invocation in Harmony's __state and install a new one. A shared finalizer restores
 * the saved one even when the original throws, so nested warps unwind correctly. The
 * Game1.warpFarmer prefix lets MainFarmManager and HomeTravelManager rewrite the destination, then
 * marks the invocation consumed so it answers only for the first warp it triggers. ApplyPatches
 * must run first because it stores both managers.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewValley;
using System;

namespace QuantumFarm
{
    internal static class OwnedWarpPatcher
    {
        private static MainFarmManager MainFarm;
        private static HomeTravelManager HomeTravel;
        /// <summary>
        /// Each thread sees only the invocations started on it. Null means no warp is being
        /// tracked.
        /// </summary>
        [ThreadStatic] private static WarpInvocation ActiveInvocation;

        /// <summary>
        /// Compares by reference, so only the exact Warp object passed to Farmer.warpFarmer
        /// matches.
        /// </summary>
        internal static bool IsActiveDoorWarp(Warp warp) =>
            (ActiveInvocation?.IsCurrent ?? false) && ReferenceEquals(ActiveInvocation.Door, warp);

        internal static bool IsReturningHome =>
            (ActiveInvocation?.IsCurrent ?? false) && ActiveInvocation.ReturnHome;
        /// <summary>
        /// True when the request targets the invoked door's target tile. The location matches when
        /// the names are equal ignoring case or, failing that, when the door's target name resolves
        /// to the request's Location instance. Doors marked npcOnly never match.
        /// </summary>
        internal static bool IsCurrentDoorRequest(LocationRequest destination, int x, int y)
        {
            Warp invoked = ActiveInvocation?.IsCurrent == true ? ActiveInvocation.Door : null;
            return invoked != null
                && !invoked.npcOnly.Value
                && destination != null
                && invoked.TargetX == x
                && invoked.TargetY == y
                && (string.Equals(
                    invoked.TargetName,
                    destination.Name,
                    StringComparison.OrdinalIgnoreCase)
                    || (destination.Location != null
                        && Game1.getLocationFromName(invoked.TargetName)
                            == destination.Location));
        }

        /// <summary>
        /// Checks a door without moving anyone: it installs a guard invocation for the local
        /// player, builds the request the game would build for the door, and tests it against the
        /// door's coordinates.
        /// </summary>
        internal static bool ValidateNativeDoorRequest(Warp door)
        {
            if (door == null || Game1.player == null) return false;
            BeforeDoorWarp(Game1.player, door, out WarpInvocation guard);
            try
            {
                LocationRequest request = Game1.getLocationRequest(
                    door.TargetName,
                    false
                );
                return IsCurrentDoorRequest(request, door.TargetX, door.TargetY)
                    && !IsCurrentDoorRequest(
                        request,
                        door.TargetX + 1,
                        door.TargetY
                    );
            }
            finally
            {
                // Restores the previous invocation even when building the request throws.
                AfterNativeWarp(guard);
            }
        }

        /// <summary>
        /// The managers are stored before patching because BeforeWarpFarmer uses both of them on
        /// every warp.
        /// </summary>
        internal static void ApplyPatches(Harmony harmony, MainFarmManager mainFarm, HomeTravelManager homeTravel)
        {
            MainFarm = mainFarm;
            HomeTravel = homeTravel;
            harmony.Patch(
                original: AccessTools.Method(typeof(Farmer), nameof(Farmer.warpFarmer), new[] { typeof(Warp), typeof(int) }),
                prefix: new HarmonyMethod(typeof(OwnedWarpPatcher), nameof(BeforeDoorWarp)),
                finalizer: new HarmonyMethod(typeof(OwnedWarpPatcher), nameof(AfterNativeWarp))
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(StardewValley.Tools.Wand), "wandWarpForReal"),
                prefix: new HarmonyMethod(typeof(OwnedWarpPatcher), nameof(BeforeReturnHome)),
                finalizer: new HarmonyMethod(typeof(OwnedWarpPatcher), nameof(AfterNativeWarp))
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(StardewValley.Object), "totemWarpForReal"),
                prefix: new HarmonyMethod(typeof(OwnedWarpPatcher), nameof(BeforeTotemWarp)),
                finalizer: new HarmonyMethod(typeof(OwnedWarpPatcher), nameof(AfterNativeWarp))
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(Game1), nameof(Game1.warpFarmer), new[] { typeof(LocationRequest), typeof(int), typeof(int), typeof(int) }),
                prefix: new HarmonyMethod(typeof(OwnedWarpPatcher), nameof(BeforeWarpFarmer))
            );
        }

        /// <summary>
        /// Only the local player with a non-null Warp gets an invocation. Otherwise the value is
        /// set to null, which hides any outer invocation until the finalizer restores it.
        /// </summary>
        private static void BeforeDoorWarp(Farmer __instance, Warp w, out WarpInvocation __state)
        {
            __state = ActiveInvocation;
            ActiveInvocation = __instance == Game1.player
                && w != null
                ? new WarpInvocation(__instance, w, false)
                : null;
        }

        private static void BeforeReturnHome(out WarpInvocation __state)
        {
            __state = ActiveInvocation;
            ActiveInvocation = Game1.player != null
                ? new WarpInvocation(Game1.player, null, true)
                : null;
        }

        private static void BeforeTotemWarp(StardewValley.Object __instance, out WarpInvocation __state)
        {
            __state = ActiveInvocation;
            // Only this one item id counts as returning home; any other totem clears the active
            // invocation while it runs.
            ActiveInvocation = Game1.player != null
                && __instance.QualifiedItemId == "(O)688"
                ? new WarpInvocation(Game1.player, null, true)
                : null;
        }

        /// <summary>
        /// Runs as a finalizer, so a warp that throws still leaves the outer invocation in place.
        /// </summary>
        private static void AfterNativeWarp(WarpInvocation __state)
        {
            ActiveInvocation = __state;
        }

        /// <summary>
        /// Always returns true, so the original warp runs with whatever destination the two
        /// managers leave in the ref parameters. The main-farm redirect runs first, and the
        /// home-exit redirect sees its result.
        /// </summary>
        private static bool BeforeWarpFarmer(
            ref LocationRequest locationRequest,
            ref int tileX,
            ref int tileY,
            ref int facingDirectionAfterWarp)
        {
            WarpInvocation invocation = ActiveInvocation;
            try
            {
                MainFarm.RedirectBeforeWarp(ref locationRequest, ref tileX, ref tileY);
                HomeTravel.RedirectHomeExitBeforeWarp(ref locationRequest, ref tileX, ref tileY);
            }
            finally
            {
                // Marked consumed in finally, so even a throwing redirect ends the invocation and
                // a later warp is not mistaken for this one.
                if (invocation?.IsCurrent == true) invocation.Consumed = true;
            }
            return true;
        }

        private sealed class WarpInvocation
        {
            internal readonly Farmer Player;
            internal readonly GameLocation Origin;
            internal readonly Warp Door;
            internal readonly bool ReturnHome;
            internal bool Consumed;

            internal WarpInvocation(Farmer player, Warp door, bool returnHome)
            {
                Player = player;
                // The location is captured at creation; once the player leaves it, IsCurrent
                // becomes false.
                Origin = player.currentLocation;
                Door = door;
                ReturnHome = returnHome;
            }

            internal bool IsCurrent =>
                !Consumed
                && ReferenceEquals(Player, Game1.player)
                && ReferenceEquals(Origin, Game1.player?.currentLocation);
        }
    }
}
