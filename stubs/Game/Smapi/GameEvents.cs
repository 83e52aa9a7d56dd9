// Stand-in glue: raises SMAPI's world and player events when the stand-in game's state changes, as SMAPI's watchers do.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI.Framework
{
    public static class GameEvents
    {
        public static void InventoryChanged(Farmer who, IEnumerable<Item> added, IEnumerable<Item> removed)
        {
            if (Context.IsWorldReady)
                ModEvents.Raise(new InventoryChangedEventArgs(who, added, removed));
        }

        public static void ObjectsChanged(GameLocation location, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> added, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> removed)
        {
            if (Context.IsWorldReady)
                ModEvents.Raise(new ObjectListChangedEventArgs(location, added, removed));
        }

        /// <summary>Moves a player to a tile of a location and raises Warped.</summary>
        public static void WarpFarmer(Farmer who, GameLocation target, int tileX, int tileY, int facing)
        {
            GameLocation old = who.currentLocation;
            who.currentLocation = target;
            who.Position = new Vector2(tileX, tileY) * 64;
            who.FacingDirection = facing;
            if (Context.IsWorldReady)
                ModEvents.Raise(new WarpedEventArgs(who, old, target));
            if (Context.IsWorldReady && who == Game1.player)
                target.checkForEvents();
        }
    }
}
