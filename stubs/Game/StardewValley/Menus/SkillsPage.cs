// Stand-in for the game's skills page: one row per skill in display order (its id the row's position), with the Luck row (skill 5) left out past the five-row bound.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus
{
    public partial class SkillsPage : IClickableMenu
    {
        public readonly List<ClickableTextureComponent> skillAreas = new();
        public readonly List<ClickableTextureComponent> skillBars = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SkillsPage(int x, int y, int width, int height) : base(x, y, width, height)
        {
            int left = x + borderWidth + spaceToClearTopBorder + 256 - 4 - 128 - 48;
            int top = y + spaceToClearTopBorder + borderWidth - 12;
            for (int row = 0; row < 6; row++)
            {
                int skill = row switch { 0 => 0, 1 => 3, 2 => 2, 3 => 1, 4 => 4, 5 => 5, _ => -1 };
                int rowY = row < 5 ? top + row * 68 : -1;
                if (rowY < 0)
                    continue;
                this.skillAreas.Add(new ClickableTextureComponent(skill.ToString(), new Rectangle(left, rowY, 148, 36), null, null, null, Rectangle.Empty, 1f) { myID = row });
                this.skillBars.Add(new ClickableTextureComponent(skill.ToString(), new Rectangle(left + 180, rowY, 56, 36), null, null, null, Rectangle.Empty, 1f) { myID = 100 + skill });
                this.skillBars.Add(new ClickableTextureComponent(skill.ToString(), new Rectangle(left + 420, rowY, 56, 36), null, null, null, Rectangle.Empty, 1f) { myID = 200 + skill });
            }
        }

        /// <summary>Draws a block for each row's skill name; walks the same rows as the constructor, as the game's draw does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void draw(SpriteBatch b)
        {
            int top = this.yPositionOnScreen + spaceToClearTopBorder + borderWidth - 12;
            for (int row = 0; row < 6; row++)
            {
                int skill = row switch { 0 => 0, 1 => 3, 2 => 2, 3 => 1, 4 => 4, 5 => 5, _ => -1 };
                int rowY = row < 5 ? top + row * 68 : -1;
                if (rowY < 0 || skill < 0)
                    continue;
                b.Draw(Game1.staminaRect, new Rectangle(this.xPositionOnScreen + borderWidth + spaceToClearTopBorder + 76, rowY, 148, 36), Color.White);
            }
        }
    }
}
