// The host program's game loop: launching, the new save, the clock, ticks and the end of a day, raising SMAPI's events as the game would.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Locations;

namespace StardewHost
{
    public static class World
    {
        private static int gameTimeInterval;

        /// <summary>The farm type chosen for the new save, from Data/AdditionalFarms; null for the standard farm.</summary>
        public static string? FarmType { get; set; }

        public static void Launch()
        {
            Context.IsGameLaunched = true;
            ModEvents.Raise(new GameLaunchedEventArgs());
        }

        /// <summary>Creates a new save: farm, farmhouse, the host player and the starter pet with its bowl.</summary>
        public static void StartNewSave()
        {
            Game1.locations.Clear();
            string? mapName = FarmType == null ? "Farm" : Game1.content.Load<List<StardewValley.GameData.ModFarmType>>("Data/AdditionalFarms").First(t => t.Id == FarmType).MapName;
            var farm = new Farm("Maps/" + mapName, "Farm");
            var house = new FarmHouse("Maps/FarmHouse", "FarmHouse");
            Game1.locations.Add(farm);
            Game1.locations.Add(house);
            foreach (var (name, _, _) in BaseContent.OtherMaps)
                Game1.locations.Add(name switch
                {
                    "Town" => new Town("Maps/Town", name),
                    "Cellar" => new Cellar("Maps/Cellar", name),
                    _ => new GameLocation("Maps/" + name, name) { IsOutdoors = name is not ("Greenhouse" or "FarmCave") },
                });

            Game1.getLocationFromName("Town")!.characters.Add(new NPC(null, new Vector2(20, 20) * 64, "Town", 2, "Robin"));
            if (ModInfo.Find("FlashShifter.StardewValleyExpandedCP") != null)
                Game1.locations.Add(new GameLocation("Maps/Custom_EnchantedGrove", "Custom_EnchantedGrove") { IsOutdoors = true });
            Game1.player = new Farmer("Host", 1, isMainPlayer: true);
            Game1.player.currentLocation = house;
            Game1.player.setTileLocation(new Vector2(9, 9));
            AddPet(farm, "Cat", "Whiskers", farm.GetStarterPetBowlLocation());

            ModEvents.Raise(new SaveCreatedEventArgs());
            Context.IsWorldReady = true;
            ModEvents.Raise(new SaveLoadedEventArgs());
            ModEvents.Raise(new DayStartedEventArgs());
        }

        /// <summary>Adds a pet and its bowl on a farm tile, as adopting one does.</summary>
        public static Pet AddPet(Farm farm, string type, string name, Vector2 bowlTile)
        {
            var bowl = new PetBowl(bowlTile);
            bowl.parentLocationName.Value = farm.NameOrUniqueName;
            farm.buildings.Add(bowl);
            var pet = new Pet((int)bowlTile.X, (int)bowlTile.Y + 2, "0", type) { Name = name };
            bowl.AssignPet(pet);
            Game1.warpCharacter(pet, farm, bowlTile + new Vector2(0, 2));
            return pet;
        }

        /// <summary>Passes game ticks: the update events, with the clock moving ten minutes every seven seconds.</summary>
        public static void PassTicks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Game1.ticks++;
                Game1.currentGameTime = new GameTime(Game1.currentGameTime.TotalGameTime + TimeSpan.FromMilliseconds(16), TimeSpan.FromMilliseconds(16));
                OnEachScreen(() =>
                {
                    ModEvents.Raise(new UpdateTickingEventArgs((uint)Game1.ticks));
                    ModEvents.Raise(new UpdateTickedEventArgs((uint)Game1.ticks));
                    foreach (DelayedAction action in Game1.delayedActions.ToList())
                        if (action.update(16))
                            Game1.delayedActions.Remove(action);
                });
                gameTimeInterval += 16;
                if (gameTimeInterval >= 7000)
                {
                    gameTimeInterval = 0;
                    PassTenMinutes();
                }
            }
        }

        /// <summary>Moves the clock to a time of day, ten minutes at a time.</summary>
        public static void PassTimeTo(int time)
        {
            while (Game1.timeOfDay < time && Game1.timeOfDay < 2600)
                PassTenMinutes();
        }

        private static void PassTenMinutes()
        {
            int old = Game1.timeOfDay;
            Game1.timeOfDay += Game1.timeOfDay % 100 == 50 ? 50 : 10;
            if (Game1.isLightning)
                Utility.performLightningUpdate(Game1.timeOfDay);
            OnEachScreen(() => ModEvents.Raise(new TimeChangedEventArgs(old, Game1.timeOfDay)));
        }

        /// <summary>Ends the day: DayEnding, the night's "start" barrier, the new date, weather, daily luck and gift counters, each location's day update, the night's farm event, Saving, DayStarted.</summary>
        public static void EndDay()
        {
            ModEvents.Raise(new DayEndingEventArgs());
            Game1.newDaySync ??= new StardewValley.Network.NetSynchronizer { Instance = true };
            while (!Game1.newDaySync.isBarrierReady("start")) { }
            foreach (Friendship friendship in Game1.getAllFarmers().SelectMany(f => f.friendshipData.Values))
                friendship.GiftsToday = 0;
            if (Game1.isLightning)
                Utility.overnightLightning(Game1.timeOfDay);
            Game1.dayOfMonth++;
            if (Game1.dayOfMonth > 28)
            {
                Game1.dayOfMonth = 1;
                string[] seasons = { "spring", "summer", "fall", "winter" };
                int next = (Array.IndexOf(seasons, Game1.currentSeason) + 1) % 4;
                if (next == 0)
                    Game1.year++;
                Game1.currentSeason = seasons[next];
            }
            Game1.isRaining = Game1.weatherForTomorrow is "Rain" or "Storm";
            Game1.isLightning = Game1.weatherForTomorrow == "Storm";
            Game1.weatherForTomorrow = "Sun";
            Game1.timeOfDay = 600;
            Game1.stats.DaysPlayed++;
            Game1.random = Utility.CreateDaySaveRandom(); // the game seeds the night's rolls, such as the crows, from the save and the day
            Game1.player.team.sharedDailyLuck.Value = Utility.CreateDaySaveRandom().Next(-100, 101) / 1000.0;
            var locations = new List<GameLocation>(); // with the buildings' interiors, where the animals live
            Utility.ForEachLocation(l => { if (!locations.Contains(l)) locations.Add(l); return true; });
            foreach (GameLocation location in locations.Where(l => !Commands.SkipDayUpdate.Remove(l.NameOrUniqueName)))
            {
                try { location.DayUpdate(Game1.dayOfMonth); }
                catch (Exception ex) { HostOutput.Print("ERROR game", $"{location.NameOrUniqueName}'s night update failed: {ex.Message}"); }
            }
            StardewValley.Events.FarmEvent? farmEvent = Utility.pickFarmEvent();
            HostOutput.Print("Night", $"daily luck {Game1.player.team.sharedDailyLuck.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}; farm event {farmEvent switch { null => "none", StardewValley.Events.WorldChangeEvent change => $"WorldChangeEvent {change.whichEvent}", _ => farmEvent.GetType().Name }}");
            ModEvents.Raise(new SavingEventArgs());
            foreach (Farmer farmer in Game1.getAllFarmers())
            {
                FarmHouse home = Utility.getHomeOfFarmer(farmer);
                farmer.currentLocation = home;
                farmer.setTileLocation(new Vector2(9, 9));
                if (farmer.daysUntilHouseUpgrade.Value > 0 && --farmer.daysUntilHouseUpgrade.Value == 0)
                    (farmer.houseUpgradeLevel.Value, farmer.daysUntilHouseUpgrade.Value) = (farmer.houseUpgradeLevel.Value + 1, -1);
            }
            ModEvents.Raise(new SavedEventArgs());
            OnEachScreen(() => ModEvents.Raise(new DayStartedEventArgs()));
            Game1.newDaySync = null;
        }

        /// <summary>Raises a per-screen event on each local screen in turn, with that screen's state, as SMAPI does in split-screen.</summary>
        public static void OnEachScreen(Action raise)
        {
            for (int screen = 0; screen < ScreenHost.ScreenCount; screen++)
                ScreenHost.RunAs(screen, raise);
        }
    }
}
