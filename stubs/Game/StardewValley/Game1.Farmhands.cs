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
        public const int tileSize = 64;
        public const int down = 2;

        public delegate void afterFadeFunction();

        public static afterFadeFunction? afterDialogues;
        public static GameTime currentGameTime = new();
        public static Texture2D staminaRect = TextureFactory.Create(1, 1);
        public static Texture2D shadowTexture = TextureFactory.Create(12, 7);
        public static SpriteFont smallFont = null!;
        public static bool eventUp;
        public static bool isDebrisWeather;
        public static bool isGreenRain;
        public static bool screenGlow;
        public static bool screenGlowHold;
        public static int gameTimeInterval;
        public static Random recentMultiplayerRandom = new();
        public static Dictionary<string, LocationContextData> locationContextData = new() { ["Default"] = new() };
        public static Multiplayer Multiplayer { get; } = new();
        public static WorldDate Date => new(year, currentSeason, dayOfMonth);
        public static Dictionary<string, BuildingData> buildingData => content.Load<Dictionary<string, BuildingData>>("Data/Buildings");

        public static IList<GameLocation> GetAllLocations()
        {
            var all = new List<GameLocation>();
            Utility.ForEachLocation(location => { all.Add(location); return true; });
            return all;
        }

        public static Vector2 GlobalToLocal(xTile.Dimensions.Rectangle viewport, Vector2 globalPosition) => new(globalPosition.X - viewport.X, globalPosition.Y - viewport.Y);
        public static Rectangle GlobalToLocal(xTile.Dimensions.Rectangle viewport, Rectangle globalPosition) => new(globalPosition.X - viewport.X, globalPosition.Y - viewport.Y, globalPosition.Width, globalPosition.Height);

        public static void warpFarmer(string locationName, int tileX, int tileY, int facingDirectionAfterWarp, bool isStructure)
            => warpFarmer(getLocationRequest(locationName, isStructure), tileX, tileY, facingDirectionAfterWarp);

        /// <summary>
        /// This is empty here, while the game picks the weather icon shown in the HUD.
        /// </summary>
        public static void updateWeatherIcon() { }
    }

    public partial class Multiplayer
    {
        private long lastId = 1000;

        public long getNewID() => ++this.lastId;
    }

    public partial class Stats
    {
        /// <summary>
        /// ItemsForaged is its own property here, so it is not in Values and Get cannot see it. The
        /// game keeps it in that same table.
        /// </summary>
        public uint ItemsForaged { get; set; }
        public readonly Dictionary<string, uint> Values = new();

        public uint Get(string key) => this.Values.GetValueOrDefault(key);
    }

    public partial class Farmer
    {
        public Stats stats { get; } = new();
    }
}

namespace StardewValley.Network
{
    public partial class NetWorldState
    {
        public readonly Dictionary<string, LocationWeather> LocationWeather = new();

        public LocationWeather GetWeatherForLocation(string locationContextId)
        {
            if (!this.LocationWeather.TryGetValue(locationContextId, out LocationWeather? weather))
                this.LocationWeather[locationContextId] = weather = new LocationWeather();
            return weather;
        }
    }

    public partial class LocationWeather
    {
        public string Weather { get; set; } = "Sun";
        public bool IsRaining { get; set; }
        public bool IsSnowing { get; set; }
        public bool IsLightning { get; set; }
        public bool IsDebrisWeather { get; set; }
        public bool IsGreenRain { get; set; }
    }
}
