// Stand-in for the game's furniture: placing it puts it among the location's furniture at the tile.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace StardewValley.Objects
{
    public partial class Furniture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool placementAction(GameLocation location, int x, int y, Farmer? who = null)
        {
            this.InitializeAtTile(new Vector2(x / 64, y / 64));
            location.furniture.Add(this);
            return true;
        }
    }
}
