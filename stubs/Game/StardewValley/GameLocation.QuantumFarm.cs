// QuantumFarm's additions to the game's locations: warps' neighbours, sprites, touch actions, the update methods the host gates and the weed spawn.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Network;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public partial class GameLocation
    {
        public static readonly Dictionary<string, Action<GameLocation, string[], Farmer, Vector2>> registeredTouchActions = new(StringComparer.OrdinalIgnoreCase);

        public readonly NetBool isAlwaysActive = new();
        public readonly NetString parentLocationName = new();
        public readonly List<TemporaryAnimatedSprite> temporarySprites = new();
        private string? displayName;

        public NetVector2Dictionary<Object, NetRef<Object>> netObjects => this.objects;
        public virtual string DisplayName { get => this.displayName ?? this.Name; set => this.displayName = value; }

        public static void RegisterTouchAction(string key, Action<GameLocation, string[], Farmer, Vector2> action) => registeredTouchActions[key] = action;

        public virtual bool IsBuildableLocation() => this is Farm;
        public bool IsNoSpawnTile(Vector2 tile, string type = "All", bool ignoreTileSheetProperties = false) => this.doesTileHaveProperty((int)tile.X, (int)tile.Y, "NoSpawn", "Back", ignoreTileSheetProperties) is { } value && (value == "All" || value == "True" || value == type);
        public bool CanBeRemotedlyViewed() => this.IsFarm || this.isAlwaysActive.Value;
        public bool IsLightningHere() => Game1.isLightning && this.IsOutdoors;
        /// <summary>
        /// In this stub, defaultAllowed is returned as is and deniedMessage is null; the game
        /// evaluates the item's planting rules for the location.
        /// </summary>
        public bool CheckItemPlantRules(string itemId, bool isGardenPot, bool defaultAllowed, out string deniedMessage) { deniedMessage = null!; return defaultAllowed; }
        public Response[] createYesNoResponses() => new[] { new Response("Yes", "Yes"), new Response("No", "No") };
        public TemporaryAnimatedSprite? getTemporarySpriteByID(int id) => this.temporarySprites.FirstOrDefault(s => s.id == id);
        public void reloadMap() => this.Map = null!;
        public void setObject(Vector2 v, Object o) => this.objects[v] = o;
        public void setTileProperty(int tileX, int tileY, string layer, string key, string value) { if (this.Map.GetLayer(layer)?.Tiles[tileX, tileY] is { } tile) tile.Properties[key] = new xTile.ObjectModel.PropertyValue(value); }
        public void removeTileProperty(int tileX, int tileY, string layer, string key) => this.Map.GetLayer(layer)?.Tiles[tileX, tileY]?.Properties.Remove(key);
        public virtual bool answerDialogueAction(string questionAndAnswer, string[] questionParams) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool performAction(string[] action, Farmer who, xTile.Dimensions.Location tileLocation) => false;

        /// <summary>
        /// In this stub, the string comes back unchanged, so it never equals "-1" and
        /// PlayFirstUnseenEvent treats every precondition as met; the game returns "-1" when one
        /// fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string checkEventPrecondition(string precondition, bool check_seen) => precondition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void digUpArtifactSpot(int xLocation, int yLocation, Farmer who) { }

        /// <summary>
        /// Does nothing here, as do timeUpdate, passTimeForObjects and both green-rain updates
        /// below; the game advances the location's state in them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void performTenMinuteUpdate(int timeOfDay) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void timeUpdate(int timeElapsed) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void passTimeForObjects(int timeElapsed) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void performGreenRainUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void performDayAfterGreenRainUpdate() { }

        /// <summary>Spawns weeds on a random open tile of the map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void spawnWeeds(bool weedsOnly)
        {
            xTile.Layers.Layer back = this.Map.GetLayer("Back")!;
            var tile = new Vector2(Game1.random.Next(back.LayerWidth), Game1.random.Next(back.LayerHeight));
            if (!weedsOnly && this.CanItemBePlacedHere(tile) && !this.IsNoSpawnTile(tile))
                this.terrainFeatures.Add(tile, new Grass(Grass.springGrass, 4));
        }
    }
}
