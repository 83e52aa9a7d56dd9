// QuantumFarm's additions to the game's global state (Game1).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewModdingAPI.Framework;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.Objects;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Quests;

namespace StardewValley
{
    public partial class Game1
    {
        public const int pixelZoom = 4;
        public static Options options = new();
        public static NetSynchronizer? newDaySync;
        public static NetReady netReady = new();
        public static Game1? game1;
        public static KeyboardDispatcher keyboardDispatcher = new();
        public static Season season => Enum.TryParse(currentSeason, true, out Season value) ? value : Season.Spring;
        public static xTile.Dimensions.Rectangle uiViewport = new(0, 0, 1280, 720);
        public static SpriteFont dialogueFont = null!;
        public static Texture2D fadeToBlackRect = TextureFactory.Create(1, 1);
        public static Texture2D mouseCursors = TextureFactory.Create(1024, 2048);
        public static Texture2D buffsIcons = TextureFactory.Create(192, 48);
        public static Color textColor = new(34, 17, 34);
        public static Dictionary<string, ObjectData> objectData = new();
        public static readonly Stack<IClickableMenu> endOfNightMenus = new();
        public static List<WeatherDebris>? debrisWeather = new();
        public static Audio.ICue? currentSong;
        public static Quest? questOfTheDay;
        public static LocationRequest? locationRequest;
        public static readonly Queue<Action> remoteEventQueue = new();
        public static bool dialogueUp, freezeControls, newDay, showingEndOfNightStuff, weddingToday;
        public static float windGust;

        public bool IsSaving { get; set; }

        /// <summary>
        /// onlyOnline is ignored here, so offline farmhands are found too. When it is set, the game
        /// limits the search to online players.
        /// </summary>
        public static Farmer? GetPlayer(long id, bool onlyOnline = false) => getAllFarmers().FirstOrDefault(f => f.UniqueMultiplayerID == id);
        public static IEnumerable<Farmer> getAllFarmhands() => netWorldState.Value.farmhandData.Values.ToList();
        /// <summary>
        /// Both flags are ignored here, so any character with the name matches, not only villagers.
        /// </summary>
        public static NPC? getCharacterFromName(string name, bool mustBeVillager = true, bool includeEventActors = false) => locations.SelectMany(l => l.characters).FirstOrDefault(c => c.Name == name);
        public static GameLocation? getLocationFromNameInLocationsList(string name, bool isStructure = false) => getLocationFromName(name);
        public static T RequireLocation<T>(string name, bool isStructure = false) where T : GameLocation => (T)getLocationFromName(name)!;
        public static LocationRequest getLocationRequest(string locationName, bool isStructure = false) => new(locationName, isStructure, getLocationFromName(locationName)!);
        public static void flushLocationLookup() { }
        public static void removeLocationFromLocationLookup(GameLocation location) { }
        /// <summary>
        /// noLetter and sendToEveryone are ignored here, so the mail goes only to the local player,
        /// as a letter, unlike the game.
        /// </summary>
        public static void addMailForTomorrow(string mailName, bool noLetter = false, bool sendToEveryone = false) => player.mailForTomorrow.Add(mailName);
        public static bool IsThereABuildingUnderConstruction(string builder = "Robin") => netWorldState.Value.Builders.ContainsKey(builder);
        public static void exitActiveMenu() => activeClickableMenu = null;
        /// <summary>
        /// The message is printed to the host output here instead of being shown as a HUD message.
        /// </summary>
        public static void showGlobalMessage(string message) => HostOutput.Print("HUD", message);
        /// <summary>
        /// The text is returned unwrapped here, while the game breaks it into lines that fit the
        /// width.
        /// </summary>
        public static string parseText(string text, SpriteFont? whichFont = null, int width = 0) => text;
        /// <summary>
        /// tilePosition is ignored here, so the rectangle always starts at 0,0, while the game
        /// offsets it to that tile.
        /// </summary>
        public static Rectangle getSourceRectForStandardTileSheet(Texture2D tileSheet, int tilePosition, int width = -1, int height = -1) => new(0, 0, width < 0 ? 16 : width, height < 0 ? 16 : height);
        public static void drawDialogueBox(int x, int y, int width, int height, bool speaker, bool drawOnlyBox, string? message = null, bool objectDialogueWithPortrait = false, bool ignoreTitleSafe = true, int r = -1, int g = -1, int b = -1) { }
        public static string shortDayNameFromDayOfSeason(int dayOfSeason) => new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }[(dayOfSeason - 1) % 7];
        public static void changeMusicTrack(string newTrackName, bool track_interruptable = false, MusicContext music_context = MusicContext.Default) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void showEndOfNightStuff() => showingEndOfNightStuff = true;
    }

    public enum Season { Spring, Summer, Fall, Winter }

    public enum MusicContext { Default, SubLocation, MusicPlayer, Event, MiniGame, ImportantSplitScreenMusic, MAX }

    public partial class Options
    {
        public bool SnappyMenus;
        public Microsoft.Xna.Framework.Input.Keys[] cancelButton = Array.Empty<Microsoft.Xna.Framework.Input.Keys>();
        public Microsoft.Xna.Framework.Input.Keys[] menuButton = Array.Empty<Microsoft.Xna.Framework.Input.Keys>();
        public bool doesInputListContain(Microsoft.Xna.Framework.Input.Keys[] list, Microsoft.Xna.Framework.Input.Keys key) => list.Contains(key);
    }

    public partial class KeyboardDispatcher
    {
        public object? Subscriber { get; set; }
    }

    public partial class WeatherDebris
    {
        public static float globalWind;
    }

    public partial class NetReady
    {
        private readonly Dictionary<string, ReadyCheck> ReadyChecks = new();
        public int GetNumberReady(string checkName) => this.ReadyChecks.TryGetValue(checkName, out ReadyCheck? check) ? check.ReadyStates.Values.Count(state => state == ReadyState.Ready) : 0;
        public int GetNumberRequired(string checkName) => this.ReadyChecks.TryGetValue(checkName, out ReadyCheck? check) ? check.RequiredFarmers.Count : 0;

        private sealed class ReadyCheck
        {
            public readonly Dictionary<long, ReadyState> ReadyStates = new();
            public readonly List<long> RequiredFarmers = new();
        }
    }
}

namespace StardewValley
{
    public partial class Game1
    {
        /// <summary>Moves the player to the request's location and raises Warped.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void warpFarmer(LocationRequest locationRequest, int tileX, int tileY, int facingDirectionAfterWarp)
            => GameEvents.WarpFarmer(player, locationRequest.Location, tileX, tileY, facingDirectionAfterWarp);
    }
}

namespace StardewValley
{
    public partial class Game1
    {
        public static void warpCharacter(NPC character, string targetLocationName, Point position) => warpCharacter(character, targetLocationName, position.ToVector2());
    }

    public partial class LocalizedContentManager
    {
        public enum LanguageCode { en, ja, ru, zh, pt, es, de, th, fr, ko, it, tr, hu, mod }

        public static LanguageCode CurrentLanguageCode { get; set; } = LanguageCode.en;
        public string RootDirectory { get; set; } = "Content";
        public IServiceProvider ServiceProvider { get; } = new System.ComponentModel.Design.ServiceContainer();
    }

    /// <summary>The save as loaded from disk, and the serializer for its locations.</summary>
    public partial class SaveGame
    {
        private static LocationSerializer? serializer;
        public static SaveGame? loaded;
        public List<GameLocation> locations = new();
        public static LocationSerializer locationSerializer => serializer ??= new();
    }
}
