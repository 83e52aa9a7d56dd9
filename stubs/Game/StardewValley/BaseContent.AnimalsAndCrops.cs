// Stand-in for the game's content: tool data that mods add tools to, chickens, strawberries, the slime hutch (its back wall), the coop, barn and hutch interiors, and SVE's Enchanted Grove map (its warp tile) when SVE is reported installed.
using Microsoft.Xna.Framework;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.Crops;
using StardewValley.GameData.FarmAnimals;
using StardewValley.GameData.Objects;
using StardewValley.GameData.Tools;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterAnimalsAndCrops()
        {
            ExtendDictionaryAsset("Data/Tools", new Dictionary<string, ToolData>());
            ExtendDictionaryAsset("Data/FarmAnimals", new Dictionary<string, FarmAnimalData> { ["White Chicken"] = new() { DisplayName = "White Chicken", House = "Coop", DaysToMature = 3 } });
            ExtendDictionaryAsset("Data/Crops", new Dictionary<string, CropData> { ["745"] = new() { Seasons = new() { "spring" }, DaysInPhase = new() { 1, 1, 2, 2, 2 }, RegrowDays = 4, HarvestItemId = "400" } });
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["400"] = new() { Name = "Strawberry", Type = "Basic", Category = -79, Price = 120 },
                ["745"] = new() { Name = "Strawberry Seeds", Type = "Seeds", Category = -74, Price = 0 },
                ["337"] = new() { Name = "Iridium Bar", Type = "Basic", Category = -15, Price = 1000 },
                ["338"] = new() { Name = "Refined Quartz", Type = "Basic", Category = -15, Price = 50 },
                ["680"] = new() { Name = "Green Slime Egg", Type = "Basic", Price = 1000, ContextTags = new() { "slime_egg_item" } },
                ["413"] = new() { Name = "Blue Slime Egg", Type = "Basic", Price = 1750, ContextTags = new() { "slime_egg_item" } },
                ["437"] = new() { Name = "Red Slime Egg", Type = "Basic", Price = 2500, ContextTags = new() { "slime_egg_item" } },
                ["439"] = new() { Name = "Purple Slime Egg", Type = "Basic", Price = 5000, ContextTags = new() { "slime_egg_item" } },
                ["857"] = new() { Name = "Tiger Slime Egg", Type = "Basic", Price = 8000, ContextTags = new() { "slime_egg_item" } },
            });
            ExtendDictionaryAsset("Data/Buildings", new Dictionary<string, BuildingData>
            {
                ["Slime Hutch"] = new() { Name = "Slime Hutch", Description = "Slime Hutch.", BuildCost = 10000, BuildDays = 3, Size = new Point(11, 6), HumanDoor = new Point(5, 5), IndoorMap = "SlimeHutch", IndoorMapType = "StardewValley.SlimeHutch", BuildMaterials = new() { new() { ItemId = "(O)390", Amount = 500 }, new() { ItemId = "(O)338", Amount = 10 }, new() { ItemId = "(O)337", Amount = 1 } } },
            });
            // Besides what CreateBlank gives, only the top four rows of the Buildings layer get
            // tiles; the game's hutch map has its full layout.
            ContentCore.BaseAssets["Maps/SlimeHutch"] = () =>
            {
                xTile.Map map = xTile.Map.CreateBlank("SlimeHutch", 16, 13);
                xTile.Layers.Layer wall = map.GetLayer("Buildings")!;
                for (int x = 0; x < 16; x++)
                    for (int y = 0; y < 4; y++)
                        wall.Tiles[x, y] = new xTile.Tiles.StaticTile(wall, map.TileSheets[0], xTile.Tiles.BlendMode.Alpha, 0);
                return map;
            };
            ContentCore.BaseAssets["Maps/Custom_EnchantedGrove"] = () =>
            {
                xTile.Map map = xTile.Map.CreateBlank("Custom_EnchantedGrove", 60, 40);
                map.GetLayer("Back")!.Tiles[30, 14]!.Properties["TouchAction"] = new xTile.ObjectModel.PropertyValue("MagicWarp Farm 40 10");
                return map;
            };
            // Plain blank interiors, not the game's coop and barn maps with their feeding benches.
            ContentCore.BaseAssets["Maps/Coop"] = () => xTile.Map.CreateBlank("Coop", 20, 10);
            ContentCore.BaseAssets["Maps/Barn"] = () => xTile.Map.CreateBlank("Barn", 22, 14);
        }
    }
}
