/*
 * Replaces the game's action on a `(BC)238` object placed on a Farm with a channel-based teleport.
 * An object's channel is the trimmed text of a sign on one of its eight neighbouring tiles.
 * Activating one searches every Farm location for other `(BC)238` objects on the same channel,
 * takes the nearest, and looks for a free tile around it. On success it locks and hides the local
 * player, plays effects and schedules `Complete` after a short fade. The per-screen
 * `LocalTravelRequest` ticket, together with the event hooks set up in `Initialize`, lets a late
 * callback tell whether its attempt is still the current one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Audio;
using StardewValley.Objects;
using System.Linq;
using QuantumFarm;
using Object = StardewValley.Object;

namespace FinallyObelisks;

[HarmonyPatch(typeof(Object), "CheckForActionOnMiniObelisk")]
public static class MiniObeliskPatch
{
    // Per-screen like every other piece of travel state: in split-screen each
    // player owns an independent request and animation.
    private static readonly PerScreen<LocalTravelRequest> pending = new(() => new LocalTravelRequest());
    /// <summary>
    /// Stays null until `Initialize` runs; every log call uses `?.`, so logging is simply skipped
    /// before then.
    /// </summary>
    private static IMonitor? Monitor;

    /// <summary>
    /// Every hooked event calls `CancelWarp`, so any save load, return to title, new day or local
    /// warp drops a pending trip before its delayed callback can act.
    /// </summary>
    public static void Initialize(IMonitor monitor, IModHelper helper)
    {
        Monitor = monitor;
        // Quitting to title in mid-travel would otherwise leave the next save
        // playing out a warp (and its input lock) queued by the last one.
        helper.Events.GameLoop.SaveLoaded += (_, _) => CancelWarp();
        helper.Events.GameLoop.ReturnedToTitle += (_, _) => CancelWarp();
        // Sleeping changes which local objects still exist.
        helper.Events.GameLoop.DayStarted += (_, _) => CancelWarp();
        // A completed trip clears its request in `TryComplete` before warping, so the `Warped`
        // event it causes finds nothing pending and only advances the generation.
        helper.Events.Player.Warped += (_, e) =>
        {
            if (e.IsLocalPlayer)
                CancelWarp();
        };
    }

    /// <summary>
    /// Removes the pending warp and input lock. The local player is only
    /// restored while a world still exists.
    /// </summary>
    private static void CancelWarp()
    {
        // Display and movement are restored only for a pending request in a live world. `Cancel`
        // runs regardless and bumps the generation, so any outstanding `Complete` holding the old
        // ticket fails `TryComplete`.
        if (pending.Value.Pending && Context.IsWorldReady)
        {
            Game1.displayFarmer = true;
            Game1.player.CanMove = true;
        }

        pending.Value.Cancel();
    }

    /// <summary>
    /// Harmony prefix: returning false skips the vanilla method and `__result` becomes its return
    /// value; returning true hands the click to vanilla.
    /// </summary>
    private static bool Prefix(
        Object __instance,
        Farmer who,
        bool justCheckingForActivity,
        ref bool __result)
    {
        // This query is also used for hovering and placement. Never mutate the
        // request, lock input, or touch Game1.player in that read-only mode.
        if (justCheckingForActivity)
        {
            __result = true;
            return false;
        }

        var location = __instance.Location;
        // Non-local viewports (co-op screens, split-screen p2) pass their own
        // player here; give them vanilla behaviour rather than hijacking them.
        if (!Context.IsWorldReady
            || who != Game1.player
            || who.currentLocation != location)
        {
            return true;
        }

        // A second activation during the fade delay is swallowed and reported as handled, so only
        // one trip per screen is in flight.
        if (pending.Value.Pending)
        {
            __result = true;
            return false;
        }

        if (location is not Farm)
            return true;

        Vector2 tileLocation = __instance.TileLocation;
        // No adjacent non-empty sign means no channel; the object falls back to vanilla behaviour.
        string? signText = GetNearbySignText(location, tileLocation);
        if (string.IsNullOrEmpty(signText))
            return true;

        // Candidates include other matching objects on the same farm; only the clicked object's
        // own tile in its own location is excluded.
        List<(GameLocation location, Vector2 tile)> candidates = new();
        foreach (GameLocation gameLocation in Game1.locations)
        {
            if (gameLocation is not Farm)
                continue;

            foreach ((Vector2 tile, Object obj) in gameLocation.objects.Pairs)
            {
                if (
                    obj.QualifiedItemId == "(BC)238"
                    && GetNearbySignText(gameLocation, tile) == signText
                    && (gameLocation != location || tile != tileLocation)
                )
                {
                    candidates.Add((gameLocation, tile));
                }
            }
        }

        if (candidates.Count == 0)
        {
            // Handled but unsuccessful: vanilla is skipped and the result is false.
            Game1.showRedMessage($"No other Mini-Obelisk found on channel '{signText}'", true);
            __result = false;
            return false;
        }

        // Deterministic choice: locations are enumerated in a fixed order and
        // OrderBy is stable, so equidistant candidates always resolve the same way.
        var (destination, obelisk) = candidates
            .OrderBy(o => Vector2.Distance(who.Tile, o.tile))
            .First();

        // Covers the 24 tiles of the 5x5 square around the target: orthogonal neighbours first,
        // then diagonals, then the distance-2 ring. For a target at (10,10), (9,10) is tried first
        // and (12,12) last.
        Vector2[] searchOffsets = new[]
        {
            new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1),
            new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1),
            new Vector2(-2, 0), new Vector2(2, 0), new Vector2(0, -2), new Vector2(0, 2),
            new Vector2(-2, -1), new Vector2(2, -1), new Vector2(-2, 1), new Vector2(2, 1),
            new Vector2(-1, -2), new Vector2(1, -2), new Vector2(-1, 2), new Vector2(1, 2),
            new Vector2(-2, -2), new Vector2(2, -2), new Vector2(-2, 2), new Vector2(2, 2),
        };

        Monitor?.Log($"Searching for valid warp position around {obelisk} in {destination.Name}", LogLevel.Debug);

        foreach (Vector2 offset in searchOffsets)
        {
            Vector2 warpPos = obelisk + offset;
            if (IsValidWarpPosition(destination, warpPos))
            {
                Monitor?.Log($"Found valid position at {warpPos}", LogLevel.Debug);

                // The instance is captured so that `Complete` can later confirm the very same
                // object still stands on that tile.
                var destinationObelisk = destination.objects[obelisk];

                var request = pending.Value;
                var screen = Context.ScreenId;
                // `Begin` records the player, origin location, save id and day, and returns a new
                // generation number as the ticket. Any later `Cancel` or `Begin` makes this ticket
                // stale.
                var ticket = request.Begin(
                    who,
                    who.currentLocation,
                    Game1.uniqueIDForThisGame,
                    Game1.stats.DaysPlayed
                );

                // Runs after the fade. `TryComplete` succeeds only if the current player, current
                // location, save and day all still match what `Begin` recorded, and it clears the
                // request on success.
                void Complete()
                {
                    // Only the screen that owns this request may complete it.
                    if (!Context.IsWorldReady
                        || Context.ScreenId != screen
                        || !request.TryComplete(
                            ticket,
                            Game1.player,
                            Game1.currentLocation,
                            Game1.uniqueIDForThisGame,
                            Game1.stats.DaysPlayed
                        ))
                    {
                        // A mod location and its objects can disappear while
                        // this delayed callback is pending. Still clear the
                        // screen-owned lock if this attempt remains current.
                        if (Context.IsWorldReady
                            && Context.ScreenId == screen
                            && Game1.player == who
                            && request.Owns(ticket))
                        {
                            // Cancels only when this ticket still owns the request, so a stale
                            // callback never clears a newer attempt's lock.
                            CancelWarp();
                        }
                        return;
                    }

                    try
                    {
                        // Both objects and the landing tile are checked again because the world
                        // may have changed during the delay. If any check fails, the trip is
                        // silently dropped, but `finally` still unlocks the player.
                        if (
                            location.objects.TryGetValue(tileLocation, out Object? source)
                            && source == __instance
                            && destination.objects.TryGetValue(obelisk, out Object? target)
                            && target == destinationObelisk
                            && IsValidWarpPosition(destination, warpPos)
                        )
                        {
                            string sourceName = location.NameOrUniqueName;
                            string destinationName = destination.NameOrUniqueName;
                            int warpX = (int)warpPos.X;
                            int warpY = (int)warpPos.Y;

                            // Equal source and destination names move the player in place instead
                            // of warping.
                            MiniObeliskRoute.Apply(
                                sourceName,
                                destinationName,
                                warpX,
                                warpY,
                                (x, y) => Game1.player.setTileLocation(new Vector2(x, y)),
                                (name, x, y) => Game1.warpFarmer(name, x, y, Game1.player.FacingDirection)
                            );
                        }
                    }
                    finally
                    {
                        // Runs whether or not the trip happened or threw, so the lock set below is
                        // never left on.
                        Game1.displayFarmer = true;
                        who.CanMove = true;
                    }
                }

                location.playSound("wand");
                // This lock is released only by `Complete`'s `finally` or by `CancelWarp`.
                who.freezePause = 50;
                Game1.displayFarmer = false;
                who.CanMove = false;
                Game1.flashAlpha = 1;
                DelayedAction.fadeAfterDelay(Complete, 50);

                Rectangle whoBounds = who.GetBoundingBox();
                new Rectangle(whoBounds.X, whoBounds.Y, 4 * 16, 4 * 16).Inflate(12 * 16, 12 * 16);

                // The loop covers 17 columns, from X+8 down to X-8, with rows 8 tiles above and
                // below the player. The sprinkle interval grows from 200 ms to 200 + 16×20 = 520
                // ms across the columns.
                int i = 0;
                for (int j = who.TilePoint.X + 8; j >= who.TilePoint.X - 8; j--)
                {
                    Utility.addSprinklesToLocation(who.currentLocation, j, who.TilePoint.Y + 8, 16, 16, 
                        10000, 200 + i * 20, Color.Lime, null, false);

                    Utility.addSprinklesToLocation(who.currentLocation, j, who.TilePoint.Y - 8, 16, 16, 
                        10000, 200 + i * 20, Color.Lime, null, false);

                    i++;
                }

                __result = true;
                return false;
            }
        }

        // Reached only when all 24 offsets were rejected by `IsValidWarpPosition`.
        Monitor?.Log($"No valid warp position found around {obelisk}", LogLevel.Debug);
        Game1.showRedMessage("No valid space near target obelisk", true);
        __result = false;
        return false;
    }

    /// <summary>
    /// A channel is the text of an adjacent text sign.
    /// </summary>
    private static string? GetNearbySignText(GameLocation location, Vector2 obeliskPosition)
    {
        // Neighbours are checked in this fixed order and the first sign with non-empty text wins.
        // Whitespace-only text trims to "", which `Prefix` treats as no channel and which never
        // matches a real channel.
        Vector2[] offsets =
        {
            new(-1, 0), new(1, 0), new(0, -1), new(0, 1),
            new(-1, -1), new(1, -1), new(-1, 1), new(1, 1),
        };

        foreach (Vector2 offset in offsets)
        {
            if (
                location.objects.TryGetValue(obeliskPosition + offset, out StardewValley.Object? obj)
                && obj.QualifiedItemId == "(BC)TextSign"
                && !String.IsNullOrEmpty(obj.signText.Value)
            )
            {
                return obj.signText.Value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// A tile passes only if it is on the map, free under the same collision arguments
    /// `PlacementActionPatch` uses, not holding an impassable object, and passable on the map.
    /// </summary>
    private static bool IsValidWarpPosition(GameLocation location, Vector2 position)
    {
        if (!location.isTileOnMap(position))
            return false;

        if (!location.CanItemBePlacedHere(position, false, CollisionMask.All, CollisionMask.All & ~CollisionMask.Characters))
            return false;

        // Passable objects may share the landing tile; any other object blocks it.
        if (location.objects.ContainsKey(position) && !location.objects[position].isPassable())
            return false;

        return location.isTilePassable(new xTile.Dimensions.Location((int)position.X, (int)position.Y), Game1.viewport);
    }
}
