/*
 * Stores where each of the host's pets should start the day and puts them there, and adds hotkeys
 * that decide whether the player can walk through pets and whether pets collide with other
 * characters. Each morning the records are reloaded from pets.json, missing pets get default
 * records, and every pet goes through DoWarp_Pets. That method uses the dry or rain spot, or a
 * free tile near the bowl found by FindSafePosition. The console command changes the same records,
 * and the toggle flags are reapplied by WalkThroughCheck and kept in the player config.
 */
using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Menus;
using System;
using System.Collections.Generic;
using System.Linq;
using xTile;
using DalroVel.Shared;

namespace PetSpawnLocation
{
    public class ModEntry : Mod
    {
        /// <summary>
        /// Record for one pet, serialized into pets.json. Lookups match on name plus player ID, so
        /// same-named pets of one host share records.
        /// </summary>
        private class PetList
        {
            /// <summary>
            /// UniqueMultiplayerID of the player active when the record was created. Each lookup
            /// requires it to equal the current player's ID.
            /// </summary>
            public long UniqueGameID { get; set; }
            public string Pet_Name { get; set; }

            public string Pet_Spices { get; set; }
            /// <summary>
            /// "Farm" with position (0,0) is treated by DoWarp_Pets as "near the pet bowl", not as
            /// the map corner.
            /// </summary>
            public string Pet_Location { get; set; }
            public int Pet_PosX { get; set; }
            public int Pet_PosY { get; set; }
            /// <summary>
            /// "FarmHouse" with (0,0) means that on rainy days the pet is left where the game put
            /// it.
            /// </summary>
            public string Pet_Rain_Location { get; set; }
            public int Pet_Rain_PosX { get; set; }
            public int Pet_Rain_PosY { get; set; }

            public PetList(long umID, string name, string spices, string location, int pox, int poy, string rlocation, int rpox, int rpoy)
            {
                this.UniqueGameID = umID;
                this.Pet_Name = name;
                this.Pet_Spices = spices;
                this.Pet_Location = location;
                this.Pet_PosX = pox;
                this.Pet_PosY = poy;
                this.Pet_Rain_Location = rlocation;
                this.Pet_Rain_PosX = rpox;
                this.Pet_Rain_PosY = rpoy;

            }
        }

        /// <summary>
        /// Stops Warp_Pets from moving pets more than once per day; DayStarted_Action resets it.
        /// </summary>
        private bool warpedToday;
        /// <summary>
        /// Rebuilt from pets.json each morning and written back in full after each change.
        /// </summary>
        private List<PetList> petlist = new List<PetList>();
        /// <summary>
        /// Status string passed from Command_Pets_update_list to PetLocation: "0" not found, "1"
        /// dry spot set, "2" rain spot set, "3" reset, "4" renamed, "99" handled already (list or
        /// error).
        /// </summary>
        private string petfound = "0";


        /// <summary>
        /// Initial value only; Entry replaces it with the configured value.
        /// </summary>
        private bool Pets_Collide_With_Others_Allowed = true;
        /// <summary>
        /// Non-null only around the bowl-based FindSafePosition call in DoWarp_Pets; while null,
        /// floor_check tests the Farm.
        /// </summary>
        private GameLocation safeCheckLocation;

        /// <summary>
        /// Overwritten in Entry with the keys stored in the config.
        /// </summary>
        private SButton Player_Walk_Through_ToggleKey { get; set; } = SButton.PageUp;
        private SButton Pets_Collide_With_Others_ToggleKey { get; set; } = SButton.PageDown;

        /// <summary>
        /// Set from translations when a toggle fires and shown immediately as a HUD message.
        /// </summary>
        internal static string message_Player_Walk_Through_ONLabel;
        internal static string message_Player_Walk_Through_OFFLabel;

        internal static string message_Pets_Collide_With_Others_ONLabel;
        internal static string message_Pets_Collide_With_Others_OFFLabel;

        private ModConfig Config = new ModConfig();
        /// <summary>
        /// Walk-through flag used at runtime. The toggle key and autoThroughOnPlace change it, and
        /// WalkThroughCheck pushes it onto pets.
        /// </summary>
        private bool Player_Walk_Through_Allowed;

        /// <summary>
        /// The config is loaded before anything else so that the runtime flags and hotkeys reflect
        /// saved values before events fire.
        /// </summary>
        public override void Entry(IModHelper helper)
        {
            this.Config = Config = PlayerConfigStore.Load<ModConfig>(helper, this.Monitor, "PetSpawnLocation.json");
            Player_Walk_Through_Allowed = Config.Player_Walk_Through_Allowed;
            Pets_Collide_With_Others_Allowed = Config.Pets_Collide_With_Others_Allowed;
            Player_Walk_Through_ToggleKey = Config.Player_Walk_Through_ToggleKey;
            Pets_Collide_With_Others_ToggleKey = Config.Pets_Collide_With_Others_ToggleKey;

            // Each of the two ButtonPressed handlers reacts only to its own configured key.
            helper.Events.GameLoop.DayStarted += this.DayStarted;
            helper.Events.Player.Warped += this.Warped;
            helper.Events.Input.ButtonPressed += this.PRESSPlayerPassesThrough;
            helper.Events.Input.ButtonPressed += this.PRESSAllPassesThrough;

            // The usage text here is the same text PetLocation logs when no arguments are given.
            helper.ConsoleCommands.Add(
              "petspawnlocation",
              "usage:\n" +
              "petspawnlocation list | list of all your pets \n" +
              "petspawnlocation *petname* | to set the new position \n" +
              "petspawnlocation *petname* rain | to set the new position on raining days\n" +
              "petspawnlocation *petname* reset | set default settings to the pet\n" +
              "petspawnlocation *petname* rename *newpetname* | rename the pet",
              this.PetLocation);
        }

        /// <summary>
        /// Console entry point, allowed only for the host in a loaded world. petfound is cleared,
        /// the arguments are handled, and the message matching the resulting code is logged. Code
        /// "99" falls through every branch, so no extra message appears.
        /// </summary>
        private void PetLocation(string command, string[] args)
        {
            if (Context.IsWorldReady && Game1.IsMasterGame)
            {
                // Clearing the code first ensures a stale value from an earlier command cannot
                // select the message.
                petfound = "0";
                if (args.Length > 0)
                    Command_Pets_update_list(args);
                if (args.Length == 0)
                {
                    Monitor.Log("usage:\npetspawnlocation list | list of all your pets \npetspawnlocation *petname* | to set the new position \npetspawnlocation *petname* rain | to set the new position on raining days\npetspawnlocation *petname* reset | set default settings to the pet\npetspawnlocation *petname* rename *newpetname* | rename the pet", LogLevel.Info);
                }
                else if (petfound == "0")
                {
                    Monitor.Log(args[0] + " not found!", LogLevel.Info);
                }
                else if (petfound == "1")
                {
                    // The values logged are re-read from the player and match what the command
                    // just stored, apart from the int cast.
                    Monitor.Log("\n" + args[0] + " updated!\nLocation:" + Game1.player.currentLocation.NameOrUniqueName + "\nPosition X:" + Game1.player.Tile.X + "\nPosition Y:" + Game1.player.Tile.Y, LogLevel.Info);
                }
                else if (petfound == "2")
                {
                    Monitor.Log("\n" + args[0] + " updated!\nRain Location:" + Game1.player.currentLocation.NameOrUniqueName + "\nPosition X:" + Game1.player.Tile.X + "\nPosition Y:" + Game1.player.Tile.Y, LogLevel.Info);
                }
                else if (petfound == "3")
                {
                    Monitor.Log("\n" + args[0] + " resetted!", LogLevel.Info);
                }
                else if (petfound == "4")
                {
                    // Code "4" is only set after word[2] has been read, so args[2] is present
                    // here.
                    Monitor.Log("\n" + args[0] + " renamed to " + args[2], LogLevel.Info);
                }
            }
            else
            {
                Monitor.Log("You must be in game or/and the Host!", LogLevel.Info);
            }
        }

        /// <summary>
        /// Records are kept and applied only on the host; other players skip the daily work.
        /// </summary>
        public void DayStarted(object sender, EventArgs e)
        {
            if (Game1.IsMasterGame)
                DayStarted_Action();
        }

        /// <summary>
        /// Resets the daily flag, reloads records, registers unseen pets, then warps. Registering
        /// first matters, because DoWarp_Pets ignores pets that have no record.
        /// </summary>
        public void DayStarted_Action()
        {
            warpedToday = false;
            petlist.Clear();

            // A null result leaves the list empty after the Clear, so Pets_to_list then creates
            // default records for all pets.
            var loadedPets = PlayerDataStore.ReadJsonFile<List<PetList>>(Helper, Monitor, "PetSpawnLocation", "pets.json");
            if (loadedPets != null)
                petlist = new List<PetList>(loadedPets);

            Pets_to_list();
            Warp_Pets();
        }

        /// <summary>
        /// Gives each typed pet a record under the current player's ID and upgrades old record
        /// values, saving pets.json after every change. An exception stops the loop silently, and
        /// the remaining pets wait for the next call.
        /// </summary>
        public void Pets_to_list()
        {
            try
            {
                foreach (var pet in this.GetAllPetsAnywhere())
                {
                    if (pet.petType.Value == null)
                    { continue; }

                    int num = 0;
                    foreach (var item in petlist)
                    {
                        // num counts records that match this pet. Zero adds a new record;
                        // duplicates are all upgraded.
                        if (item != null && item.Pet_Name == pet.Name && item.UniqueGameID == Game1.player.UniqueMultiplayerID)
                        {
                            // The old "Default" value becomes "Farm" so the bowl-based default in
                            // DoWarp_Pets applies.
                            if (item.Pet_Location == "Default")
                            {
                                item.Pet_Location = "Farm";
                                object[] array = petlist.ToArray();
                                PlayerDataStore.WriteJsonFile(Helper, "PetSpawnLocation", "pets.json", array);

                            }
                            // Older records lack rain fields and come back with a null location;
                            // they receive the rain default.
                            if (item.Pet_Rain_Location == null)
                            {
                                item.Pet_Rain_Location = "FarmHouse";
                                item.Pet_Rain_PosX = 0;
                                item.Pet_Rain_PosY = 0;

                                object[] array = petlist.ToArray();
                                PlayerDataStore.WriteJsonFile(Helper, "PetSpawnLocation", "pets.json", array);
                            }
                            num++;
                        }
                    }
                    // New records use both defaults: near the bowl when dry, untouched in rain.
                    if (num == 0)
                    {
                        petlist.Add(new PetList(Game1.player.UniqueMultiplayerID, pet.Name, pet.petType.Value, "Farm", 0, 0, "FarmHouse", 0, 0));
                        object[] array = petlist.ToArray();
                        PlayerDataStore.WriteJsonFile(Helper, "PetSpawnLocation", "pets.json", array);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles the command forms on the current player's records: a single name sets the dry
        /// spot, "list" prints records, and a name with reset, rain or rename changes that record.
        /// Every handled form sets petfound, and any exception is logged as code "99".
        /// </summary>
        public void Command_Pets_update_list(string[] word)
        {
            try
            {
                object[] array;
                // One word that is not "list" is a pet name, and the player's location and tile
                // become its dry spot.
                if (word.Length == 1 && word[0] != "list")
                {

                    foreach (var item in petlist)
                    {
                        if (item != null && item.UniqueGameID == Game1.player.UniqueMultiplayerID)
                        {
                            // Records may keep a trailing space after the name, so both spellings
                            // match. The pet search below requires pet.Name to equal word[0]
                            // exactly.
                            if (item.Pet_Name == word[0] || item.Pet_Name == word[0] + " ")
                            {
                                item.Pet_Location = Game1.player.currentLocation.NameOrUniqueName;
                                // The cast truncates the float tile coordinates; whole-tile values
                                // stay unchanged.
                                item.Pet_PosX = (int)Game1.player.Tile.X;
                                item.Pet_PosY = (int)Game1.player.Tile.Y;
                                array = petlist.ToArray();
                                PlayerDataStore.WriteJsonFile(Helper, "PetSpawnLocation", "pets.json", array);
                                petfound = "1";

                                // The live pet is moved at once. If it is raining, DoWarp_Pets
                                // uses the rain spot, so the new dry spot takes effect on the next
                                // dry morning.
                                foreach (var pet in this.GetAllPetsAnywhere())
                                {
                                    if (pet != null && pet.Name == word[0] && pet.petType.Value != null)
                                    {
                                        this.DoWarp_Pets(pet);
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    return;
                }
                // One line per record of the current player is printed; if there are none, only a
                // newline is logged. Code "99" prevents the extra "not found" message.
                if (word[0] == "list")
                {

                    List<String> list = new List<String>();
                    String[] dataArray = new String[0];

                    foreach (var item in petlist)
                    {
                        if (item.UniqueGameID == Game1.player.UniqueMultiplayerID)
                        {
                            list.Add(item.Pet_Name + " (" + item.Pet_Spices + " | " + item.Pet_Location + " | X:" + item.Pet_PosX.ToString() + " Y:" + item.Pet_PosY.ToString() + " || Rain: " + item.Pet_Rain_Location + " | X:" + item.Pet_Rain_PosX.ToString() + " Y:" + item.Pet_Rain_PosY.ToString() + ")");
                            dataArray = list.ToArray();

                        }

                    }
                    Monitor.Log("\n" + string.Join("\n", dataArray), LogLevel.Info);
                    petfound = "99";
                    return;
                }
                // word[1] is read without checking the length, while one-word calls already
                // returned above. A second word other than reset, rain or rename leaves petfound
                // at "0", which reports "not found".
                if (word[1] == "reset")
                {
                    foreach (var item in petlist)
                    {
                        if (item != null && item.UniqueGameID == Game1.player.UniqueMultiplayerID)
                        {
                            if (item.Pet_Name == word[0] || item.Pet_Name == word[0] + " ")
                            {

                                // Both spots go back to their defaults: the bowl on dry days and
                                // the game's placement in rain.
                                item.Pet_Location = "Farm";
                                item.Pet_PosX = 0;
                                item.Pet_PosY = 0;

                                item.Pet_Rain_Location = "FarmHouse";
                                item.Pet_Rain_PosX = 0;
                                item.Pet_Rain_PosY = 0;

                                array = petlist.ToArray();
                                PlayerDataStore.WriteJsonFile(Helper, "PetSpawnLocation", "pets.json", array);
                                petfound = "3";

                                foreach (var pet in this.GetAllPetsAnywhere())
                                {
                                    if (pet != null && pet.Name == word[0] && pet.petType.Value != null)
                                    {
                                        // With the rain default just restored, DoWarp_Pets would
                                        // skip the pet on a rainy day, so it is sent to the
                                        // player's farmhouse here instead.
                                        if (Game1.isRaining)
                                        {
                                            pet.warpToFarmHouse(Game1.player);
                                            break;
                                        }
                                        this.DoWarp_Pets(pet);
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    return;
                }
                // Stores the player's tile as the rain spot, then warps. DoWarp_Pets picks this
                // spot only while it is raining; on a dry day the pet goes back to its dry spot.
                if (word[1] == "rain")
                {

                    foreach (var item in petlist)
                    {
                        if (item != null && item.UniqueGameID == Game1.player.UniqueMultiplayerID)
                        {
                            if (item.Pet_Name == word[0] || item.Pet_Name == word[0] + " ")
                            {

                                item.Pet_Rain_Location = Game1.player.currentLocation.NameOrUniqueName;
                                item.Pet_Rain_PosX = (int)Game1.player.Tile.X;
                                item.Pet_Rain_PosY = (int)Game1.player.Tile.Y;
                                array = petlist.ToArray();
                                PlayerDataStore.WriteJsonFile(Helper, "PetSpawnLocation", "pets.json", array);
                                petfound = "2";

                                foreach (var pet in this.GetAllPetsAnywhere())
                                {
                                    if (pet != null && pet.Name == word[0] && pet.petType.Value != null)
                                    {
                                        this.DoWarp_Pets(pet);
                                        break;
                                    }
                                }
                                break;
                            }

                        }

                    }
                    return;
                }
                // Renames the record and every live pet whose name matches, with or without a
                // trailing space. Without a third word the index throws and the catch reports code
                // "99".
                if (word[1] == "rename")
                {
                    foreach (var item in petlist)
                    {
                        if (item != null && item.UniqueGameID == Game1.player.UniqueMultiplayerID)
                        {
                            if (item.Pet_Name == word[0] || item.Pet_Name == word[0] + " ")
                            {
                                item.Pet_Name = word[2];
                                foreach (var pet in this.GetAllPetsAnywhere())
                                {
                                    if (pet != null)
                                    {
                                        if (pet.Name == word[0] || pet.Name == word[0] + " ")
                                        {
                                            if (pet.petType.Value != null)
                                            {
                                                // Updating both Name and displayName keeps the
                                                // visible name and the record lookups in step.
                                                pet.Name = word[2];
                                                pet.displayName = word[2];
                                            }
                                        }
                                    }
                                }
                                array = petlist.ToArray();
                                PlayerDataStore.WriteJsonFile(Helper, "PetSpawnLocation", "pets.json", array);
                                petfound = "4";
                                break;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure during a command, such as rename without a new name, is logged here,
                // and code "99" keeps PetLocation quiet.
                Monitor.Log("Command failed: " + ex.Message, LogLevel.Error);
                petfound = "99";
            }
        }

        /// <summary>
        /// Called whenever a player changes location: the collision flags are reapplied to pets
        /// there. When the host walks into their own home, records are refreshed so pets acquired
        /// that day are registered.
        /// </summary>
        public void Warped(object sender, EventArgs e)
        {
            this.WalkThroughCheck();
            if (Game1.IsMasterGame && Game1.player.currentLocation == Utility.getHomeOfFarmer(Game1.player))
            {
                Pets_to_list();
            }
        }

        /// <summary>
        /// Warps all pets on the first call of the day only. WalkThroughCheck runs every time so
        /// the flags follow the current settings.
        /// </summary>
        public void Warp_Pets()
        {
            if (!warpedToday)
            {
                foreach (var pet in this.GetAllPetsAnywhere())
                {
                    DoWarp_Pets(pet);
                }
            }
            warpedToday = true;
            this.WalkThroughCheck();
        }

        /// <summary>
        /// Collects pets from every location, then explicitly from the Farm and each farmer's home
        /// to include pets there even if the walk missed them. Contains compares references, so
        /// each pet object is listed once.
        /// </summary>
        private List<Pet> GetAllPetsAnywhere()
        {
            List<Pet> pets = new List<Pet>();
            // The two true arguments make the walk include building interiors and generated
            // locations. Returning true keeps it going.
            Utility.ForEachLocation(location =>
            {
                foreach (var npc in location.characters)
                {
                    if (npc is Pet pet)
                    {
                        // Only the net field is null-checked here; callers check petType.Value
                        // before acting.
                        if (pet.petType != null && !pets.Contains(pet))
                        {
                            pets.Add(pet);
                        }
                    }
                }
                return true;
            }, true, true);
            foreach (var npc in Game1.getFarm().characters)
            {
                if (npc is Pet pet)
                {
                    if (pet.petType != null && !pets.Contains(pet))
                    {
                        pets.Add(pet);
                    }
                }
            }
            foreach (var farmer in Game1.getAllFarmers())
            {

                foreach (var npc in Utility.getHomeOfFarmer(farmer).characters)
                {
                    if (npc is Pet pet)
                    {
                        if (pet.petType != null && !pets.Contains(pet))
                        {
                            pets.Add(pet);
                        }
                    }
                }
            }
            return pets;
        }






        /// <summary>
        /// Moves a pet according to its records. A pet without a record for the current player
        /// stays put. The target is the rain spot, the dry spot, or for the dry default a free tile
        /// near the pet bowl.
        /// </summary>
        private void DoWarp_Pets(Pet pet)
        {
            if (pet == null || pet.petType.Value == null)
                return;

            foreach (var item in petlist)
            {
                // Each matching record leads to a warp, so with duplicate records the last match
                // processed wins.
                if (item != null && item.Pet_Name == pet.Name && item.UniqueGameID == Game1.player.UniqueMultiplayerID)
                {
                    // The move is skipped only when it is raining and the rain spot is still the
                    // default, so the game's rain placement stands.
                    if (!Game1.isRaining || item.Pet_Rain_Location != "FarmHouse" || item.Pet_Rain_PosX != 0 || item.Pet_Rain_PosY != 0)
                    {
                        this.Monitor.Log($"(warping) {pet.petType.Value} found", LogLevel.Trace);
                        this.Monitor.Log($"(warping) {pet.petType.Value} temp value change", LogLevel.Trace);
                        // Before any move, every pet gets pass-through on and collisions off, and
                        // the runtime flags and saved config are set to the same values.
                        this.autoThroughOnPlace();
                        this.Monitor.Log("(warping) field free", LogLevel.Trace);

                        int pos_t_x = item.Pet_PosX;
                        int pos_t_y = item.Pet_PosY;
                        string loc_t_Name = item.Pet_Location;

                        // The rain spot is used exactly as stored, with no search for a free tile.
                        if (Game1.isRaining)
                        {
                            pos_t_x = item.Pet_Rain_PosX;
                            pos_t_y = item.Pet_Rain_PosY;
                            loc_t_Name = item.Pet_Rain_Location;
                        }

                        var pos_t = new Vector2(pos_t_x, pos_t_y);
                        // This branch covers only the dry default; any custom dry spot is used
                        // unchanged.
                        if (!Game1.isRaining && item.Pet_Location == "Farm" && item.Pet_PosX == 0 && item.Pet_PosY == 0)
                        {

                            if (pet.GetPetBowl() != null)
                            {
                                pos_t_x = pet.GetPetBowl().tileX.Value;
                                pos_t_y = pet.GetPetBowl().tileY.Value - 1;
                                // PetLocationPolicy supplies the location name from the original
                                // "Farm" value, zero coordinates, the bowl's parent location name
                                // and the pet's home location name.
                                loc_t_Name = PetLocationPolicy.ResolveDefaultOutdoorLocation(
                                    loc_t_Name,
                                    0,
                                    0,
                                    pet.GetPetBowl().GetParentLocation()?.NameOrUniqueName,
                                    pet.homeLocationName.Value);
                                pos_t = new Vector2(pos_t_x, pos_t_y);
                                // floor_check is pointed at the resolved location only for this
                                // one search and reset afterwards, so other searches use the Farm.
                                this.safeCheckLocation = Game1.getLocationFromName(loc_t_Name);
                                pos_t = this.FindSafePosition(pos_t);
                                this.safeCheckLocation = null;
                            }
                            else
                            {
                                if (pet.petType.Value == "Cat")
                                {
                                    // A cat with no bowl starts from the farmhouse entry. Example:
                                    // entry (64,15) gives pos_t_y 14 and a search start of
                                    // (65,16), one right and one below the entry.
                                    var entry = Game1.getFarm().GetMainFarmHouseEntry();
                                    pos_t_x = entry.X;
                                    pos_t_y = entry.Y - 1;
                                    loc_t_Name = "Farm";
                                    pos_t = new Vector2(pos_t_x + 1, pos_t_y + 2);
                                    pos_t = this.FindSafePosition(pos_t);
                                }
                                else
                                {
                                    // Other pets with no bowl start one tile above the starter
                                    // bowl. With safeCheckLocation null, the tiles are checked on
                                    // the Farm.
                                    var starterBowl = Game1.getFarm().GetStarterPetBowlLocation();
                                    pos_t_x = (int)starterBowl.X;
                                    pos_t_y = (int)starterBowl.Y - 1;
                                    loc_t_Name = "Farm";
                                    pos_t = new Vector2(pos_t_x, pos_t_y);
                                    pos_t = this.FindSafePosition(pos_t);
                                }
                            }
                        }
                        Map map;
                        try
                        {
                            // This line checks that the location exists. An unknown name makes the
                            // access throw, the miss is logged, and this pet is skipped.
                            map = Game1.getLocationFromName(loc_t_Name).Map;
                            var random = new Random();
                            var randomTile = new Vector2((float)random.Next(map.Layers[0].LayerWidth), (float)random.Next(map.Layers[0].LayerHeight));
                        }
                        catch
                        {
                            this.Monitor.Log($"{loc_t_Name} not exist!", LogLevel.Info);
                            return;
                        }

                        this.Monitor.Log($"(warping) {pet.petType.Value} teleport Default", LogLevel.Trace);
                        try
                        {
                            // The pet goes to pos_t, which is the untested start tile if the
                            // search found no free spot.
                            Game1.warpCharacter(pet, loc_t_Name, pos_t);
                            this.Monitor.Log($"{pos_t.X}/{pos_t.Y} is free, warping {pet.petType.Value} there", LogLevel.Trace);
                        }
                        catch
                        {
                            this.Monitor.Log($"{loc_t_Name} not exist!", LogLevel.Info);
                        }
                    }
                }
            }
        }





        /// <summary>
        /// A tile qualifies when no object or character of any collision type occupies it, it is on
        /// the map, it is passable and it is placeable. The tests run in that order against
        /// safeCheckLocation, or the Farm when it is null.
        /// </summary>
        private bool floor_check(Vector2 vector)
        {
            var gameLocation = this.safeCheckLocation ?? Game1.getFarm();
            if (gameLocation.IsTileOccupiedBy(vector, CollisionMask.All))
                return false;
            if (!gameLocation.isTileOnMap(vector))
                return false;
            if (!gameLocation.isTilePassable(vector))
                return false;
            return gameLocation.isTilePlaceable(vector);



        }

        /// <summary>
        /// Looks outward in rings 1 to 15 tiles from pos, trying up, down, left, right, up-right,
        /// up-left, down-right and down-left in each ring. It returns the first candidate whose
        /// tile and left and right neighbours all pass floor_check. Example: for pos (10,20), ring
        /// 1 first tests (10,19), (11,19) and (9,19).
        /// </summary>
        private Vector2 FindSafePosition(Vector2 pos)
        {
            for (int i = 1; i <= 15; i++)
            {
                if (this.floor_check(new Vector2(pos.X, pos.Y - i)) && this.floor_check(new Vector2(pos.X + 1, pos.Y - i)) && this.floor_check(new Vector2(pos.X - 1, pos.Y - i)))
                    return new Vector2(pos.X, pos.Y - i);
                if (this.floor_check(new Vector2(pos.X, pos.Y + i)) && this.floor_check(new Vector2(pos.X + 1, pos.Y + i)) && this.floor_check(new Vector2(pos.X - 1, pos.Y + i)))
                    return new Vector2(pos.X, pos.Y + i);
                if (this.floor_check(new Vector2(pos.X - i, pos.Y)) && this.floor_check(new Vector2(pos.X - i + 1, pos.Y)) && this.floor_check(new Vector2(pos.X - i - 1, pos.Y)))
                    return new Vector2(pos.X - i, pos.Y);
                if (this.floor_check(new Vector2(pos.X + i, pos.Y)) && this.floor_check(new Vector2(pos.X + i + 1, pos.Y)) && this.floor_check(new Vector2(pos.X + i - 1, pos.Y)))
                    return new Vector2(pos.X + i, pos.Y);
                if (this.floor_check(new Vector2(pos.X + i, pos.Y - i)) && this.floor_check(new Vector2(pos.X + i + 1, pos.Y - i)) && this.floor_check(new Vector2(pos.X + i - 1, pos.Y - i)))
                    return new Vector2(pos.X + i, pos.Y - i);
                if (this.floor_check(new Vector2(pos.X - i, pos.Y - i)) && this.floor_check(new Vector2(pos.X - i + 1, pos.Y - i)) && this.floor_check(new Vector2(pos.X - i - 1, pos.Y - i)))
                    return new Vector2(pos.X - i, pos.Y - i);
                if (this.floor_check(new Vector2(pos.X + i, pos.Y + i)) && this.floor_check(new Vector2(pos.X + i + 1, pos.Y + i)) && this.floor_check(new Vector2(pos.X + i - 1, pos.Y + i)))
                    return new Vector2(pos.X + i, pos.Y + i);
                if (this.floor_check(new Vector2(pos.X - i, pos.Y + i)) && this.floor_check(new Vector2(pos.X - i + 1, pos.Y + i)) && this.floor_check(new Vector2(pos.X - i - 1, pos.Y + i)))
                    return new Vector2(pos.X - i, pos.Y + i);
            }
            // The start tile is not checked itself; it is returned unchanged once all 15 rings of
            // 8 candidates have failed.
            return pos;



        }




        /// <summary>
        /// Pushes the runtime flags onto pets that share the player's current location; pets
        /// elsewhere are updated when the player arrives there. Exceptions are ignored.
        /// </summary>
        private void WalkThroughCheck()
        {
            try
            {
                foreach (var pet in this.GetAllPetsAnywhere())
                {
                    if (pet.currentLocation == Game1.player.currentLocation && pet.petType.Value != null)
                    {
                        if (Player_Walk_Through_Allowed)
                        {
                            pet.farmerPassesThrough = true;
                        }
                        else
                        {
                            pet.farmerPassesThrough = false;
                        }
                        if (Pets_Collide_With_Others_Allowed)
                        {
                            pet.collidesWithOtherCharacters.Value = true;
                        }
                        else
                        {
                            pet.collidesWithOtherCharacters.Value = false;
                        }

                    }
                }


            }
            catch
            {
            }



        }


        /// <summary>
        /// Sets every typed pet to pass-through on and collisions off, and sets the runtime flags
        /// to match. The config is saved only if its stored values differ, which avoids rewriting
        /// an unchanged file. With no pets, nothing changes.
        /// </summary>
        private void autoThroughOnPlace()
        {
            bool state = false;
            foreach (var pet in GetAllPetsAnywhere())
            {
                if (pet.petType.Value != null)
                {
                    pet.farmerPassesThrough = true;
                    Player_Walk_Through_Allowed = true;
                    pet.collidesWithOtherCharacters.Value = false;
                    Pets_Collide_With_Others_Allowed = false;
                    state = true;

                }

            }
            if (state)
            {
                // This is the only state written, so any DoWarp_Pets warp leaves the saved toggles
                // at walk-through on and collisions off.
                if (!Config.Player_Walk_Through_Allowed || Config.Pets_Collide_With_Others_Allowed)
                {

                    Config.Player_Walk_Through_Allowed = true;
                    Config.Pets_Collide_With_Others_Allowed = false;
                    SavePlayerConfig();
                }
            }
        }

        /// <summary>
        /// Inverts walk-through for all typed pets, saves the new value and shows a HUD message.
        /// The flag changes only when such a pet exists; otherwise the same value is saved again
        /// and the message still appears.
        /// </summary>
        private void PRESSPlayerPassesThrough(object sender, ButtonPressedEventArgs e)
        {
            if (e.Button == this.Player_Walk_Through_ToggleKey && Player_Walk_Through_Allowed == false)
            {
                try
                {
                    foreach (var pet in this.GetAllPetsAnywhere())
                    {
                        if (pet.petType.Value != null)
                        {
                            pet.farmerPassesThrough = true;
                            Player_Walk_Through_Allowed = true;
                        }
                    }
                    // The config is copied from the runtime flag after the loop, so it stores the
                    // flag's final state.
                    Config.Player_Walk_Through_Allowed = Player_Walk_Through_Allowed;
                    SavePlayerConfig();
                    message_Player_Walk_Through_ONLabel = Helper.Translation.Get("label.message_Player_Walk_Through_ON");
                    Game1.addHUDMessage(new HUDMessage(message_Player_Walk_Through_ONLabel, HUDMessage.newQuest_type));

                }
                catch
                {
                }

            }
            else if (e.Button == this.Player_Walk_Through_ToggleKey && Player_Walk_Through_Allowed == true)
            {
                try
                {
                    foreach (var pet in this.GetAllPetsAnywhere())
                    {
                        if (pet.petType.Value != null)
                        {
                            pet.farmerPassesThrough = false;
                            Player_Walk_Through_Allowed = false;
                        }
                    }
                    Config.Player_Walk_Through_Allowed = Player_Walk_Through_Allowed;
                    SavePlayerConfig();
                    message_Player_Walk_Through_OFFLabel = Helper.Translation.Get("label.message_Player_Walk_Through_OFF");
                    Game1.addHUDMessage(new HUDMessage(message_Player_Walk_Through_OFFLabel, HUDMessage.error_type));

                }
                catch
                {
                }

            }

        }


        /// <summary>
        /// Collision toggle, built like the walk-through one. With no typed pets the flag stays
        /// unchanged, is saved again, and the HUD message is still shown.
        /// </summary>
        private void PRESSAllPassesThrough(object sender, ButtonPressedEventArgs e)
        {
            if (e.Button == this.Pets_Collide_With_Others_ToggleKey && Pets_Collide_With_Others_Allowed == false)
            {
                try
                {
                    foreach (var pet in this.GetAllPetsAnywhere())
                    {
                        if (pet.petType.Value != null)
                        {
                            pet.collidesWithOtherCharacters.Value = true;
                            Pets_Collide_With_Others_Allowed = true;
                        }
                    }
                    // The saved value is what Entry restores at the next startup.
                    Config.Pets_Collide_With_Others_Allowed = Pets_Collide_With_Others_Allowed;
                    SavePlayerConfig();
                    message_Pets_Collide_With_Others_ONLabel = Helper.Translation.Get("label.message_Pets_Collide_With_Others_ON");
                    Game1.addHUDMessage(new HUDMessage(message_Pets_Collide_With_Others_ONLabel, HUDMessage.newQuest_type));

                }
                catch
                {
                }

            }
            else if (e.Button == this.Pets_Collide_With_Others_ToggleKey && Pets_Collide_With_Others_Allowed == true)
            {
                try
                {
                    foreach (var pet in this.GetAllPetsAnywhere())
                    {
                        if (pet.petType.Value != null)
                        {
                            pet.collidesWithOtherCharacters.Value = false;
                            Pets_Collide_With_Others_Allowed = false;
                        }
                    }
                    Config.Pets_Collide_With_Others_Allowed = Pets_Collide_With_Others_Allowed;
                    SavePlayerConfig();
                    message_Pets_Collide_With_Others_OFFLabel = Helper.Translation.Get("label.message_Pets_Collide_With_Others_OFF");
                    Game1.addHUDMessage(new HUDMessage(message_Pets_Collide_With_Others_OFFLabel, HUDMessage.error_type));

                }
                catch
                {
                }

            }

        }

        /// <summary>
        /// Saves the whole Config, both toggles and keys included, under the same
        /// PetSpawnLocation.json name that Entry loads.
        /// </summary>
        private void SavePlayerConfig()
        {
            PlayerConfigStore.Save(Helper, Monitor, "PetSpawnLocation.json", Config);
        }
    }
}
