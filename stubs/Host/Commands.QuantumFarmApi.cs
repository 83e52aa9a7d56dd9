// Host commands for QuantumFarm's public API jobs: keep an API call's text result (a homestead payload) to pass it on as $name.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.TerrainFeatures;

namespace StardewHost
{
    public partial class Commands
    {
        /// <summary>Text results kept by name; the api command reads an argument $name from here.</summary>
        public static readonly Dictionary<string, string> Kept = new();

        private void AddQuantumFarmApiCommands()
        {
            this.Add("keep", "keep <name> <modId> <method> [args]: calls a mod's API method and keeps its text result as $name", a => Keep(a[0], a[1], a[2], a.Skip(3).ToArray()));
            this.Add("damage", "damage <name>: changes one letter of a word in the middle of a kept text, as a damaged but well-formed payload", a => { string text = Kept[a[0]]; int i = text.Length / 2; while (i < text.Length - 1 && !(char.IsLower(text[i]) && char.IsLower(text[i - 1]))) i++; Kept[a[0]] = text.Remove(i, 1).Insert(i, text[i] == 'x' ? "y" : "x"); });
            this.Add("plant", "plant <seedId> <x> <y> <width> <height> <phase>: plants a field of crops at a growth phase on the player's location", a => Plant(a[0], int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]), int.Parse(a[4]), int.Parse(a[5])));
            this.Add("learnrecipe", "learnrecipe <name>: the player learns a crafting recipe", a => Game1.player.craftingRecipes[string.Join(' ', a)] = 0);
            this.Add("terrain", "terrain [location]: counts the terrain features of a location by kind", a => HostOutput.Print("Terrain", string.Join(", ", (a.Length > 0 ? Game1.getLocationFromName(a[0])! : Game1.currentLocation).terrainFeatures.Values.GroupBy(f => f.GetType().Name).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}"))));
            this.Add("recipes", "recipes: shows the player's crafting recipes", _ => HostOutput.Print("Player", "crafting recipes: " + string.Join(", ", Game1.player.craftingRecipes.Keys)));
            this.Add("addlocation", "addlocation <name>: adds a plain indoor location to the world", a => Game1.locations.Add(new GameLocation("Maps/" + a[0], a[0])));
            this.Add("schedule", "schedule <npc>: shows an NPC's schedule data (Characters/schedules/<npc>)", a => { foreach (var pair in Game1.content.Load<Dictionary<string, string>>("Characters/schedules/" + a[0])) HostOutput.Print("Schedule", $"{pair.Key}: {pair.Value}"); });
            this.Add("farmselect", "farmselect: opens the new-farm menu and shows its farm type buttons", _ => FarmSelect());
            this.Add("dig", "dig <x> <y>: digs up an artifact spot on a tile of the player's location", a => Game1.currentLocation.digUpArtifactSpot(int.Parse(a[0]), int.Parse(a[1]), Game1.player));
            this.Add("treasure", "treasure: opens a fishing treasure chest and closes it", _ => new StardewValley.Tools.FishingRod().openTreasureMenuEndFunction(0));
            this.Add("skills", "skills: shows the player's skill experience and levels", _ => HostOutput.Print("Player", $"experience {string.Join(",", Game1.player.experiencePoints)}; luck level {Game1.player.LuckLevel}"));
            this.Add("skillspage", "skillspage: opens the skills page and shows its skill rows", _ => { foreach (var row in new StardewValley.Menus.SkillsPage(0, 0, 800, 600).skillAreas) HostOutput.Print("Menu", $"skill row {row.name} at y {row.bounds.Y}{(row.hoverText == null ? "" : ": " + row.hoverText.Replace(Environment.NewLine, " / "))}"); });
            this.Add("gift", "gift <villager>...: the player gives each villager a gift today", a => { foreach (string name in a) (Game1.player.friendshipData.TryGetValue(name, out Friendship friendship) ? friendship : Game1.player.friendshipData[name] = new Friendship()).GiftsToday++; });
            this.Add("mailtomorrow", "mailtomorrow <id>: a letter comes in tomorrow's mail (such as ccPantry, the Community Center's pantry done)", a => Game1.addMailForTomorrow(a[0]));
            this.Add("endnight", "endnight: goes through the end-of-night screens, confirming each, then ends the day", _ => EndNight());
            this.Add("readycheck", "readycheck <name>: this screen's player is ready in a named ready check and waits in its dialog", a => { Game1.dialogueFont ??= MeasuringFont(); Game1.netReady.SetLocalReady(a[0], true); Game1.activeClickableMenu = new StardewValley.Menus.ReadyCheckDialog { checkName = a[0] }; });
            this.Add("readymessage", "readymessage: shows the text of the open ready-check dialog", _ => HostOutput.Print("Dialogue", typeof(StardewValley.Menus.ReadyCheckDialog).GetField("message", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Game1.activeClickableMenu)?.ToString()?.Replace(Environment.NewLine, " | ") ?? ""));
        }

        /// <summary>A font that measures text (every glyph 8 by 16 pixels) for menus sized from their text, before any screenshot loads the drawing font.</summary>
        private static Microsoft.Xna.Framework.Graphics.SpriteFont MeasuringFont()
        {
            var chars = Enumerable.Range(32, 95).Select(c => (char)c).ToList();
            return new Microsoft.Xna.Framework.Graphics.SpriteFont(null, chars.Select(_ => new Rectangle(0, 0, 7, 14)).ToList(), chars.Select(_ => new Rectangle(0, 0, 8, 16)).ToList(), chars, 16, 0, chars.Select(_ => new Vector3(0, 8, 0)).ToList(), '?');
        }

        private static void EndNight()
        {
            Game1.endOfNightMenus.Push(new StardewValley.Menus.SaveGameMenu());
            Game1.showEndOfNightStuff();
            var time = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(300));
            for (int step = 0; step < 20 && (Game1.activeClickableMenu != null || Game1.endOfNightMenus.Count > 0); step++)
            {
                var menu = Game1.activeClickableMenu ??= Game1.endOfNightMenus.Pop();
                menu.update(time);
                var shown = Game1.activeClickableMenu ?? menu;
                object? professions = shown.GetType().GetProperty("ProfessionIds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(shown);
                HostOutput.Print("Menu", $"night screen {shown.GetType().Name}{(professions is IEnumerable<string> ids ? ": " + string.Join(", ", ids) : "")}");
                shown.receiveGamePadButton(Microsoft.Xna.Framework.Input.Buttons.A);
                shown.update(time);
                if (Game1.activeClickableMenu == shown)
                    Game1.activeClickableMenu = null;
            }
            World.EndDay();
        }

        private static void FarmSelect()
        {
            var menu = new StardewValley.Menus.CharacterCustomization();
            menu.RefreshFarmTypeButtons();
            foreach (var button in menu.farmTypeButtons)
                HostOutput.Print("Menu", $"farm type {button.name}: icon {button.texture?.Width}x{button.texture?.Height}, source {button.sourceRect.Width}x{button.sourceRect.Height}, scale {button.scale}");
        }

        private static void Plant(string seedId, int x, int y, int width, int height, int phase)
        {
            GameLocation location = Game1.currentLocation;
            for (int tileX = x; tileX < x + width; tileX++)
                for (int tileY = y; tileY < y + height; tileY++)
                    location.terrainFeatures[new Vector2(tileX, tileY)] = new HoeDirt(HoeDirt.watered, location) { crop = new Crop(seedId, tileX, tileY, location) { currentPhase = { Value = phase } } };
            HostOutput.Print("World", $"planted {width * height} crops of {seedId} at {location.NameOrUniqueName} {x},{y}");
        }

        private static void Keep(string name, string modId, string methodName, string[] args)
        {
            (object api, var method, object?[] values) = ResolveApiCall(modId, methodName, args);
            Kept[name] = method.Invoke(api, values)?.ToString() ?? "";
            HostOutput.Print("API", $"{methodName} returned {Kept[name].Length} characters, kept as ${name}");
        }
    }
}
