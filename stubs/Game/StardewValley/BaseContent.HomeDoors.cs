// Stand-in for the game's farmhouse and cabin maps: their front door warps out to the farm.
using StardewValley;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterHomeDoors()
        {
            foreach (string home in new[] { "Maps/FarmHouse", "Maps/Cabin" })
            {
                Func<object> blank = ContentCore.BaseAssets[home];
                ContentCore.BaseAssets[home] = () => { var map = (xTile.Map)blank(); map.Properties["Warp"] = $"3 {map.Layers[0].LayerHeight} Farm 64 15"; return map; };
            }
        }
    }
}
