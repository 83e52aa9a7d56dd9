// Stand-in for the game's ready-check dialog drawing: its message inside the borders.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus
{
    public partial class ReadyCheckDialog
    {
        public override void draw(SpriteBatch b) => b.DrawString(Game1.dialogueFont, this.message, new Vector2(this.xPositionOnScreen + borderWidth, this.yPositionOnScreen + borderWidth), Game1.textColor);
    }
}
