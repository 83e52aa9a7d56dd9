// Stand-in for the game's menus: the input, update and draw hooks that QuantumFarm's menus override.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.Menus
{
    public abstract partial class IClickableMenu
    {
        public virtual void draw(SpriteBatch b) { }
        public virtual void update(GameTime time) { }
        public virtual void receiveKeyPress(Keys key) { }
        public virtual void receiveGamePadButton(Buttons button) { }
        public virtual void receiveScrollWheelAction(int direction) { }
        public virtual void performHoverAction(int x, int y) { }
        public virtual void snapToDefaultClickableComponent() { }
        public virtual void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds) { }
    }
}
