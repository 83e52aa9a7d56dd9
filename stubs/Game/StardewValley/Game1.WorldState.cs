// Stand-in for the game's global state (Game1): the world state, stats, delayed actions and the screen flags the Mini-Obelisk travel uses.
using StardewModdingAPI.Framework;
using StardewValley.Network;

namespace StardewValley
{
    public partial class Game1
    {
        public static Netcode.NetRef<NetWorldState> netWorldState = new(new NetWorldState());
        public static Stats stats = new();
        public static readonly List<DelayedAction> delayedActions = new();
        public static bool displayFarmer = true;
        public static float flashAlpha;
        public static xTile.Dimensions.Rectangle viewport = new(0, 0, 1280, 720);

        /// <summary>Moves the player to a tile of another location, facing a direction, and raises Warped.</summary>
        public static void warpFarmer(string locationName, int tileX, int tileY, int facingDirectionAfterWarp)
            => GameEvents.WarpFarmer(player, getLocationFromName(locationName)!, tileX, tileY, facingDirectionAfterWarp);
    }

    public static partial class Utility
    {
        public static void addSprinklesToLocation(GameLocation l, int sourceXTile, int sourceYTile, int tilesWide, int tilesHigh, int totalSprinkleDuration, int millisecondsBetweenSprinkles, Microsoft.Xna.Framework.Color sprinkleColor, string? sound = null, bool motionTowardCenter = false) { }
    }

    public partial class LocalizedContentManager
    {
        /// <summary>Reads "Strings\File:Key" from a string table, with {0}-style substitutions.</summary>
        public virtual string LoadString(string path, params object[] substitutions)
        {
            string[] parts = path.Split(':', 2);
            return string.Format(this.Load<Dictionary<string, string>>(parts[0])[parts[1]], substitutions);
        }
    }
}
