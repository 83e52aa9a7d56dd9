// Stand-in for the game's global state (Game1): the members that HomesteadFarmhands reads.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.LocationContexts;
using StardewValley.Network;

namespace StardewValley
{
    public partial class Game1
    {
        public const int down = 2;

        public static Texture2D shadowTexture = TextureFactory.Create(12, 7);
        public static int gameTimeInterval;
        public static Random recentMultiplayerRandom = new();

        public static IList<GameLocation> GetAllLocations()
        {
            var all = new List<GameLocation>();
            Utility.ForEachLocation(location => { all.Add(location); return true; });
            return all;
        }

    }

    public partial class Stats
    {
        public uint ItemsForaged { get; set; }
        public readonly Dictionary<string, uint> Values = new();

        public uint Get(string key) => this.Values.GetValueOrDefault(key);
    }

    public partial class Farmer
    {
        public Stats stats { get; } = new();
    }
}
