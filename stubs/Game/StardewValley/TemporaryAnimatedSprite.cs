// Stand-in for the game's short-lived sprites: plain drawing state.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley
{
    public partial class TemporaryAnimatedSprite
    {
        public int id, initialParentTileIndex, currentParentTileIndex, animationLength, totalNumberOfLoops;
        public float interval, layerDepth;
        public bool paused, destroyable = true, dontClearOnAreaEntry, flicker, flipped;
        public Texture2D? texture;
        public Rectangle sourceRect;
        public Vector2 sourceRectStartingPos, initialPosition, position, vectorScale;
        public Color color = Color.White;

        public TemporaryAnimatedSprite() { }

        public TemporaryAnimatedSprite(int rowInAnimationTexture, float animationInterval, int animationLength, int numberOfLoops, Vector2 position, bool flicker, bool flipped)
        {
            // Texture and source rectangle stay unset here, whereas the game fills them from its
            // animations sheet at this row.
            this.initialParentTileIndex = this.currentParentTileIndex = rowInAnimationTexture;
            this.interval = animationInterval;
            this.animationLength = animationLength;
            this.totalNumberOfLoops = numberOfLoops;
            this.position = this.initialPosition = position;
            this.flicker = flicker;
            this.flipped = flipped;
        }
    }
}
