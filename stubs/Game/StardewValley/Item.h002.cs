// Stand-in for the game's items: drawing an item in a menu (nothing to show in the host).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley
{
    public abstract partial class Item
    {
        public virtual void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize) { }
    }
}
