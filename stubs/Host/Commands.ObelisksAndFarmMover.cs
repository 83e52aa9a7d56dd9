// Host commands for FinallyObelisks and FarmMover: the player's items, placing, signs and use; a second farm with buildings and construction records; the open menu, a texture's size; a loaded mod's API.
using System.Reflection;
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Buildings;
using Object = StardewValley.Object;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddObelisksAndFarmMoverCommands()
        {
            this.Add("give", "give <itemId> [count]: gives the player an item and holds it", a => Give(a[0], a.Length > 1 ? int.Parse(a[1]) : 1));
            this.Add("place", "place <itemId> <x> <y>: places an item from the inventory on a tile of the player's location", a => Place(a[0], int.Parse(a[1]), int.Parse(a[2])));
            this.Add("sign", "sign <x> <y> <text>: writes the text of the sign on a tile", a => WriteSign(int.Parse(a[0]), int.Parse(a[1]), string.Join(' ', a.Skip(2))));
            this.Add("use", "use <x> <y>: uses the object on a tile of the player's location", a => Use(int.Parse(a[0]), int.Parse(a[1])));
            this.Add("objects", "objects [location]: shows the objects of a location (default: the player's)", a => ShowObjects(a.Length > 0 ? Game1.getLocationFromName(a[0])! : Game1.currentLocation));
            this.Add("addfarm", "addfarm <name>: adds a farm location (a homestead) with the farm map", a => AddFarm(a[0]));
            this.Add("build", "build <type> <x> <y> <width> <height> [constructionDays]: puts a building on the player's location", a => Build(a[0], int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]), int.Parse(a[4]), a.Length > 5 ? int.Parse(a[5]) : 0));
            this.Add("moddata", "moddata <x> <y> <key> <value>: sets a modData value on the building at a tile", a => BuildingAt(int.Parse(a[0]), int.Parse(a[1])).modData[a[2]] = a[3]);
            this.Add("builder", "builder <key> <type> <x> <y> <days>: adds a construction record on the player's location", a => Game1.netWorldState.Value.Builders[a[0]] = new BuilderData(a[1], int.Parse(a[4]), Game1.currentLocation.NameOrUniqueName, new Point(int.Parse(a[2]), int.Parse(a[3])), false));
            this.Add("buildings", "buildings: shows the buildings and construction records of the player's location", _ => ShowBuildings());
            this.Add("menu", "menu: shows the open menu", _ => HostOutput.Print("Menu", Game1.activeClickableMenu?.ToString() ?? "none"));
            this.Add("texture", "texture <asset>: loads a texture and shows its size", a => ShowTexture(a[0]));
            this.Add("api", "api <modId> <method> [args]: calls a method of a loaded mod's API and shows the result", a => CallApi(a[0], a[1], a.Skip(2).ToArray()));
        }

        private static void Give(string itemId, int count)
        {
            Item item = ItemRegistry.Create(itemId, count);
            Game1.player.addItemToInventoryBool(item);
            Game1.player.CurrentToolIndex = Game1.player.Items.IndexOf(Game1.player.Items.FirstOrDefault(i => i?.QualifiedItemId == item.QualifiedItemId));
            HostOutput.Print("Player", $"received and holds {item}");
        }

        private static void Place(string itemId, int x, int y)
        {
            Item? item = Game1.player.Items.FirstOrDefault(i => i != null && (i.QualifiedItemId == itemId || i.ItemId == itemId));
            if (item is not Object obj)
            {
                HostOutput.Print("Player", $"has no {itemId}");
                return;
            }
            GameLocation location = Game1.currentLocation;
            if (!obj.placementAction(location, x * 64, y * 64, Game1.player))
            {
                HostOutput.Print("Player", $"could not place {obj.Name} at {location.NameOrUniqueName} {x},{y}");
                return;
            }
            if (--obj.Stack <= 0)
                Game1.player.removeItemFromInventory(obj);
            HostOutput.Print("Player", $"placed {obj.Name} at {location.NameOrUniqueName} {x},{y}");
        }

        private static void WriteSign(int x, int y, string text)
        {
            Object sign = Game1.currentLocation.getObjectAtTile(x, y) ?? throw new ArgumentException("no sign there");
            sign.signText.Value = text;
            HostOutput.Print("Player", $"wrote '{text}' on the {sign.Name} at {x},{y}");
        }

        private static void Use(int x, int y)
        {
            Object? obj = Game1.currentLocation.getObjectAtTile(x, y);
            HostOutput.Print("Player", obj == null ? $"finds nothing to use at {x},{y}" : $"uses the {obj.Name} at {x},{y}");
            obj?.checkForAction(Game1.player);
        }

        private static void ShowObjects(GameLocation location)
        {
            foreach (var pair in location.objects.Pairs)
                HostOutput.Print("Object", $"{pair.Value.Name} at {location.NameOrUniqueName} {pair.Key.X},{pair.Key.Y}{(string.IsNullOrEmpty(pair.Value.signText.Value) ? "" : $" '{pair.Value.signText.Value}'")}{(pair.Value.heldObject.Value is { } held ? $" holding {held.Name}" : "")}");
        }

        private static void ShowTexture(string assetName)
        {
            var texture = Game1.content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(assetName);
            HostOutput.Print("Texture", $"{assetName} {texture.Width}x{texture.Height}");
        }

        private static void AddFarm(string name)
        {
            Game1.locations.Add(new Farm("Maps/Farm", name));
            HostOutput.Print("World", $"added the farm {name}");
        }

        private static void Build(string type, int x, int y, int width, int height, int days)
        {
            var building = new Building(type, new Vector2(x, y));
            building.tilesWide.Value = width;
            building.tilesHigh.Value = height;
            building.daysOfConstructionLeft.Value = days;
            building.parentLocationName.Value = Game1.currentLocation.NameOrUniqueName;
            Game1.currentLocation.buildings.Add(building);
            HostOutput.Print("World", $"built {type} at {Game1.currentLocation.NameOrUniqueName} {x},{y}");
        }

        private static Building BuildingAt(int x, int y) => Game1.currentLocation.getBuildingAt(new Vector2(x, y)) ?? throw new ArgumentException("no building there");

        private static void ShowBuildings()
        {
            string name = Game1.currentLocation.NameOrUniqueName;
            foreach (Building b in Game1.currentLocation.buildings)
                HostOutput.Print("Building", $"{b.buildingType.Value} at {name} {b.tileX.Value},{b.tileY.Value} ({b.tilesWide.Value}x{b.tilesHigh.Value}), construction {b.daysOfConstructionLeft.Value} days{string.Concat(b.modData.Pairs.Select(p => $"; {p.Key}={p.Value}"))}");
            foreach (var pair in Game1.netWorldState.Value.Builders.Pairs.Where(p => p.Value.buildingLocation.Value == name))
                HostOutput.Print("Builder", $"{pair.Key}: {pair.Value.buildingType.Value} at {pair.Value.buildingTile.Value.X},{pair.Value.buildingTile.Value.Y}, {pair.Value.daysUntilBuilt.Value} days");
        }

        /// <summary>A public method of a mod's API and its arguments from the given words: $name is a kept text, and <location>@<x>,<y> the building on that tile, as the outside test runner passes the stables it holds.</summary>
        private static (object Api, MethodInfo Method, object?[] Values) ResolveApiCall(string modId, string methodName, string[] args)
        {
            object api = ModInfo.Find(modId)?.GetApi() ?? throw new ArgumentException($"no API for {modId}");
            MethodInfo method = api.GetType().GetMethod(methodName) ?? throw new ArgumentException($"no method {methodName}");
            object?[] values = method.GetParameters().Select((p, i) => args[i].Contains('@') && args[i].Split('@', ',') is { Length: 3 } at
                ? Game1.getLocationFromName(at[0])!.getBuildingAt(new Vector2(int.Parse(at[1]), int.Parse(at[2])))
                : Convert.ChangeType(args[i].StartsWith('$') ? Kept[args[i][1..]] : args[i], p.ParameterType)).ToArray();
            return (api, method, values);
        }

        /// <summary>Calls a public method of a mod's API with the given words as its arguments, as an outside caller would.</summary>
        private static void CallApi(string modId, string methodName, string[] args)
        {
            (object api, MethodInfo method, object?[] values) = ResolveApiCall(modId, methodName, args);
            try
            {
                object? result = method.Invoke(api, values);
                if (result is IEnumerable<KeyValuePair<string, string>> pairs)
                    foreach (var pair in pairs)
                        HostOutput.Print("API", $"{pair.Key}={pair.Value}");
                else if (result is IEnumerable<string> list)
                    HostOutput.Print("API", $"{methodName} returned [{string.Join(", ", list)}]");
                else
                    HostOutput.Print("API", $"{methodName} returned {result ?? "nothing"}");
            }
            catch (TargetInvocationException ex)
            {
                HostOutput.Print("API", $"{methodName} failed: {ex.GetBaseException().Message}");
            }
        }
    }
}
