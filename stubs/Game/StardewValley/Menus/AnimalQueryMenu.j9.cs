// Stands in for the game's animal menu constructor: the name box and the move-home button.
using Microsoft.Xna.Framework;

namespace StardewValley.Menus
{
    public partial class AnimalQueryMenu
    {
        public AnimalQueryMenu(FarmAnimal animal)
        {
            this.animal = animal;
            this.textBox = new TextBox(null, null, null, Color.Black) { Text = animal.displayName };
            this.moveHomeButton = new ClickableTextureComponent(new Rectangle(600, 400, 64, 64), null, Rectangle.Empty, 4f);
        }
    }
}
