// Stand-in for the game's map warps: a location's warps come from its map's Warp property when the map loads.
using xTile;
using xTile.ObjectModel;

namespace StardewValley
{
    public partial class GameLocation
    {
        private Map LoadWarps(Map map)
        {
            string[] words = map.Properties.TryGetValue("Warp", out PropertyValue? value) ? (value?.ToString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
            for (int i = 0; i + 4 < words.Length; i += 5)
                this.warps.Add(new Warp(int.Parse(words[i]), int.Parse(words[i + 1]), words[i + 2], int.Parse(words[i + 3]), int.Parse(words[i + 4]), false));
            return map;
        }
    }
}
