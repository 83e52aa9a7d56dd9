// Stand-in for the game's characters: their bounding box.
using Microsoft.Xna.Framework;

namespace StardewValley
{
    public partial class Character
    {
        public virtual Rectangle GetBoundingBox() => new((int)this.Position.X, (int)this.Position.Y, 64, 64);
    }
}
