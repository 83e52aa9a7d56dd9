// Stand-in for the game's global state (Game1): the world, the clock, the weather and what the game shows on screen.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley.Locations;
using StardewValley.Menus;

namespace StardewValley
{
    public partial class Game1
    {
        public static Farmer player = new();
        public static readonly IList<GameLocation> locations = new List<GameLocation>();
        public static readonly Dictionary<long, Farmer> otherFarmers = new();
        public static LocalizedContentManager content = new();
        public static Random random = new();
        public static IClickableMenu? activeClickableMenu;
        public static Event? CurrentEvent;
        public static ulong uniqueIDForThisGame = 1;
        public static bool isRaining;
        public static bool isLightning;
        public static bool isSnowing;
        public static string weatherForTomorrow = "Sun";
        public static int dayOfMonth = 1;
        public static string currentSeason = "spring";
        public static int year = 1;
        public static int timeOfDay = 600;
        public static int ticks;
        public static byte multiplayerMode;
        public static readonly List<HUDMessage> hudMessages = new();

        public static GameLocation currentLocation
        {
            get => player.currentLocation;
            set => player.currentLocation = value;
        }

        public static bool IsMasterGame => player.IsMainPlayer;
        public static bool IsMultiplayer => multiplayerMode != 0 || otherFarmers.Count > 0;
        public static bool IsMultiplayerSession => IsMultiplayer;
        public static Farmer MasterPlayer => player.IsMainPlayer ? player : otherFarmers.Values.First(f => f.IsMainPlayer);

        public static IEnumerable<Farmer> getAllFarmers() => getOnlineFarmers().Concat(netWorldState.Value.farmhandData.Values).DistinctBy(f => f.UniqueMultiplayerID).ToList();
        public static IEnumerable<Farmer> getOnlineFarmers() => new[] { player }.Concat(otherFarmers.Values).DistinctBy(f => f.UniqueMultiplayerID).OrderBy(f => f.IsMainPlayer ? 0 : 1).ToList();
        public static Farm getFarm() => (Farm)getLocationFromName("Farm")!;

        public static GameLocation? getLocationFromName(string? name)
            => name == null ? null : locations.FirstOrDefault(l => string.Equals(l.NameOrUniqueName, name, StringComparison.OrdinalIgnoreCase))
                ?? locations.SelectMany(l => l.buildings).Select(b => b.indoors.Value).FirstOrDefault(l => l != null && string.Equals(l.NameOrUniqueName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Moves a character to a tile of another location.</summary>
        public static void warpCharacter(NPC character, GameLocation targetLocation, Vector2 position)
        {
            character.currentLocation?.characters.Remove(character);
            targetLocation.characters.Add(character);
            character.currentLocation = targetLocation;
            character.setTileLocation(position);
        }

        public static void warpCharacter(NPC character, string targetLocationName, Vector2 position)
            => warpCharacter(character, getLocationFromName(targetLocationName)!, position);

        /// <summary>Moves the player to a tile of another location and raises Warped.</summary>
        public static void warpFarmer(string locationName, int tileX, int tileY, bool flip)
            => warpFarmer(getLocationRequest(locationName), tileX, tileY, flip ? 1 : 2);

        public static void addHUDMessage(HUDMessage message)
        {
            hudMessages.Add(message);
            HostOutput.Print("HUD", message.message);
        }

        /// <summary>
        /// The playSound argument is ignored and the text is only printed; the game shows it as a
        /// red message on the HUD and, when playSound is true, plays a sound.
        /// </summary>
        public static void showRedMessage(string message, bool playSound = true) => HostOutput.Print("Red", message);

        public static void drawObjectDialogue(string dialogue) => HostOutput.Print("Dialogue", dialogue);

        /// <summary>
        /// Plays nothing in this stub; the game plays the named sound cue.
        /// </summary>
        public static void playSound(string cueName, int? pitch = null) { }
    }

    public partial class HUDMessage
    {
        public const int newQuest_type = 2;
        public const int error_type = 3;
        public const int achievement_type = 1;

        public string message;
        public int whatType;

        public HUDMessage(string message) => this.message = message;

        public HUDMessage(string message, int whatType)
        {
            this.message = message;
            this.whatType = whatType;
        }

        public static HUDMessage ForCornerTextbox(string message) => new(message);
    }

    public partial class Event { }

    public partial class LocalizedContentManager
    {
        public virtual T Load<T>(string assetName) => ContentCore.Load<T>(assetName);
    }

    public static partial class Utility
    {
        public static FarmHouse getHomeOfFarmer(Farmer who) => (FarmHouse)Game1.getLocationFromName(who.homeLocation.Value)!;

        /// <summary>
        /// In this stub, includeGenerated is ignored and generated levels are never visited; in the
        /// game it also visits the active mine and volcano levels.
        /// </summary>
        public static void ForEachLocation(Func<GameLocation, bool> action, bool includeInteriors = true, bool includeGenerated = false)
        {
            foreach (GameLocation location in Game1.locations.ToList())
            {
                if (!action(location))
                    return;
                if (includeInteriors)
                    foreach (GameLocation indoors in location.buildings.Select(b => b.indoors.Value).Where(i => i != null).ToList())
                        if (!action(indoors))
                            return;
            }
        }

        /// <summary>
        /// In this stub, ignoreUnderConstruction is ignored and every building is passed to action;
        /// in the game, buildings still under construction are skipped when it is true.
        /// </summary>
        public static void ForEachBuilding(Func<Buildings.Building, bool> action, bool ignoreUnderConstruction = true)
        {
            foreach (Buildings.Building building in Game1.locations.SelectMany(l => l.buildings).ToList())
                if (!action(building))
                    return;
        }
    }
}
