// Stand-in for the game's clickable menu parts: a screen area that a click can land in.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus
{
    public partial class ClickableComponent
    {
        public Rectangle bounds;

        public ClickableComponent(Rectangle bounds) => this.bounds = bounds;

        public bool containsPoint(int x, int y) => this.bounds.Contains(x, y);
    }

    public partial class ClickableTextureComponent : ClickableComponent
    {
        public ClickableTextureComponent(Rectangle bounds, Texture2D? texture, Rectangle sourceRect, float scale, bool drawShadow = false) : base(bounds) { }
    }
}
