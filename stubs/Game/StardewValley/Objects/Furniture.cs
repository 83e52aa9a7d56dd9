// Stand-in for the game's furniture and chests.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace StardewValley.Objects
{
    public partial class Furniture : Object
    {
        public override string TypeDefinitionId => "(F)";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool placementAction(GameLocation location, int x, int y, Farmer? who = null)
        {
            // Unlike the game's furniture, this stub always places the item and returns true, with
            // no check that it fits.
            this.InitializeAtTile(new Vector2(x / 64, y / 64));
            location.furniture.Add(this);
            return true;
        }
    }

    public partial class Chest : Object { }
}
