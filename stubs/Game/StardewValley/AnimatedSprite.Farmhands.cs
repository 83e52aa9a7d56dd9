// Stand-in for the game's animated sprites: frame and facing state for drawn characters.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;

namespace StardewValley
{
    public partial class AnimatedSprite
    {
        public readonly NetString textureName = new();
        public Texture2D? spriteTexture;
        public string? loadedTexture;
        public int framesPerAnimation = 4;
        public float interval = 175f;
        public int SpriteWidth { get; set; } = 16;
        public int SpriteHeight { get; set; } = 32;
        public int CurrentFrame { get; set; }
        private float timer;

        public void faceDirection(int direction) => this.CurrentFrame = direction switch { 0 => 2 * this.framesPerAnimation, 1 => this.framesPerAnimation, 3 => 3 * this.framesPerAnimation, _ => 0 };
        /// <summary>
        /// Empty here; the game's version resets the sprite to a standing frame.
        /// </summary>
        public void StopAnimation() { }
        /// <summary>
        /// intervalOffset and soundForFootstep are ignored here; the game's version uses the offset
        /// in its frame timing and plays the footstep sound.
        /// </summary>
        public void AnimateUp(GameTime gameTime, int intervalOffset = 0, string soundForFootstep = "") => this.Animate(gameTime, 2);
        public void AnimateRight(GameTime gameTime, int intervalOffset = 0, string soundForFootstep = "") => this.Animate(gameTime, 1);
        public void AnimateDown(GameTime gameTime, int intervalOffset = 0, string soundForFootstep = "") => this.Animate(gameTime, 0);
        public void AnimateLeft(GameTime gameTime, int intervalOffset = 0, string soundForFootstep = "") => this.Animate(gameTime, 3);
        public void draw(SpriteBatch b, Vector2 screenPosition, float layerDepth) => b.Draw(this.spriteTexture, screenPosition, new Rectangle(this.CurrentFrame * this.SpriteWidth % this.spriteTexture!.Width, this.CurrentFrame * this.SpriteWidth / this.spriteTexture.Width * this.SpriteHeight, this.SpriteWidth, this.SpriteHeight), Color.White, 0f, Vector2.Zero, 4f, SpriteEffects.None, layerDepth);

        private void Animate(GameTime gameTime, int row)
        {
            int first = row * this.framesPerAnimation;
            this.timer += (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            if (this.CurrentFrame >= first && this.CurrentFrame < first + this.framesPerAnimation && this.timer <= this.interval)
                return;
            this.timer = 0f;
            this.CurrentFrame = this.CurrentFrame < first || this.CurrentFrame >= first + this.framesPerAnimation - 1 ? first : this.CurrentFrame + 1;
        }
    }
}
