// Stand-in for the game's slime eggs, event tables and fish data that QuantumFarm's validation suites read.
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterH10()
        {
            ExtendH034("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["413"] = new() { Name = "Blue Slime Egg", Type = "Basic", Category = 0, Price = 1750, ContextTags = new() { "slime_egg_item" } },
                ["437"] = new() { Name = "Red Slime Egg", Type = "Basic", Category = 0, Price = 2500, ContextTags = new() { "slime_egg_item" } },
                ["439"] = new() { Name = "Purple Slime Egg", Type = "Basic", Category = 0, Price = 5000, ContextTags = new() { "slime_egg_item" } },
                ["680"] = new() { Name = "Green Slime Egg", Type = "Basic", Category = 0, Price = 1000, ContextTags = new() { "slime_egg_item" } },
                ["857"] = new() { Name = "Tiger Slime Egg", Type = "Basic", Category = 0, Price = 8000, ContextTags = new() { "slime_egg_item" } },
            });
            ExtendH034("Data/Objects", new Dictionary<string, ObjectData> { ["787"] = new() { Name = "Battery Pack", Type = "Basic", Category = -28, Price = 500 } });
            ExtendH034("Data/BigCraftables", new Dictionary<string, StardewValley.GameData.BigCraftables.BigCraftableData> { ["9"] = new() { Name = "Lightning Rod", DisplayName = "Lightning Rod", Price = 50 } });
            ExtendH034("Data/Events/Farm", new Dictionary<string, string>());
            ExtendH034("Data/Fish", new Dictionary<string, string>());
            ExtendH034("Data/Locations", new Dictionary<string, StardewValley.GameData.Locations.LocationData>());
            ExtendH034("Data/AquariumFish", new Dictionary<string, string>());
            ExtendH034("Data/Furniture", new Dictionary<string, string>());
            foreach (string map in new[] { "Custom_EnchantedGrove", "Custom_GrandpasShed", "Custom_GrandpasShedRuins" })
                ContentCore.BaseAssets.TryAdd("Maps/" + map, () => xTile.Map.CreateBlank(map, 40, 30));
            ContentCore.BaseAssets.TryAdd("Data/FishPondData", () => new List<StardewValley.GameData.FishPonds.FishPondData>());
        }
    }
}
