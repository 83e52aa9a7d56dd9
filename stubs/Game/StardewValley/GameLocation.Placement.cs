// Stand-in for the game's locations: large terrain features, sounds and the placement and passability checks.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public partial class GameLocation
    {
        public readonly NetCollection<LargeTerrainFeature> largeTerrainFeatures = new();

        public void playSound(string audioName, Vector2? position = null, int? pitch = null) { }

        /// <summary>Whether an item can go on the tile: the tile is placeable and nothing in the mask stands on it.</summary>
        public bool CanItemBePlacedHere(Vector2 tile, bool itemIsPassable = false, CollisionMask collisionMask = CollisionMask.All, CollisionMask ignorePassables = CollisionMask.None)
            => this.isTilePlaceable(tile, itemIsPassable) && !this.IsTileOccupiedBy(tile, collisionMask, ignorePassables);

        public bool isTilePassable(xTile.Dimensions.Location tileLocation, xTile.Dimensions.Rectangle viewport) => this.isTilePassable(new Vector2(tileLocation.X, tileLocation.Y));
    }
}
