// Stand-in for xTile's content reader of the game's compiled map files (Content/Maps/*.xnb): each names the stand-in's base map it stands for.
using Microsoft.Xna.Framework.Content;

namespace xTile.Pipeline
{
    public partial class TideReader : ContentTypeReader<Map>
    {
        protected override Map Read(ContentReader input, Map existingInstance)
            => (Map)StardewModdingAPI.Framework.ContentCore.BaseAssets[input.ReadString()]();
    }
}
