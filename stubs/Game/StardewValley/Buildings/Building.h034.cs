// Stand-in for the game's buildings: tile queries by coordinates and the interior's link to its parent after a move.
namespace StardewValley.Buildings
{
    public partial class Building
    {
        public bool occupiesTile(int x, int y, bool applyTilePropertyRadius = false) => this.occupiesTile(new Microsoft.Xna.Framework.Vector2(x, y));

        public void UpdateIndoorParent() { }
    }
}
