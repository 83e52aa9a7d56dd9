// Stand-in for the game's slime eggs, event tables and fish data that QuantumFarm's validation suites read.
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterValidation()
        {
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData> { ["787"] = new() { Name = "Battery Pack", Type = "Basic", Category = -28, Price = 500 } });
            ExtendDictionaryAsset("Data/BigCraftables", new Dictionary<string, StardewValley.GameData.BigCraftables.BigCraftableData> { ["9"] = new() { Name = "Lightning Rod", DisplayName = "Lightning Rod", Price = 50 } });
            // SVE's Victor, as that outside mod would serve him: one day in Olivia's cellar
            ExtendDictionaryAsset("Characters/schedules/Victor", new Dictionary<string, string> { ["spring"] = "900 Custom_OliviaCellar 5 6 2/1700 Custom_VictorRoom 4 5 0" });
            ExtendDictionaryAsset("Strings/1_6_Strings", new Dictionary<string, string> { ["NewIdeas"] = "New ideas!" });
            ExtendDictionaryAsset("Data/Festivals/FestivalDates", new Dictionary<string, string> { ["spring13"] = "Egg Festival", ["spring24"] = "Flower Dance", ["summer11"] = "Luau", ["summer28"] = "Dance of the Moonlight Jellies", ["fall16"] = "Stardew Valley Fair", ["fall27"] = "Spirit's Eve", ["winter8"] = "Festival of Ice", ["winter25"] = "Feast of the Winter Star" });
            ExtendDictionaryAsset("Strings/UI", new Dictionary<string, string> { ["ReadyCheck"] = "{0}/{1} ready" });
            ExtendDictionaryAsset("Data/Events/Farm", new Dictionary<string, string>());
            // These tables get no entries of their own here, unlike the game's full ones, so each
            // holds only what other registrations add.
            ExtendDictionaryAsset("Data/Fish", new Dictionary<string, string>());
            ExtendDictionaryAsset("Data/Locations", new Dictionary<string, StardewValley.GameData.Locations.LocationData>());
            ExtendDictionaryAsset("Data/AquariumFish", new Dictionary<string, string>());
            ExtendDictionaryAsset("Data/Furniture", new Dictionary<string, string>());
            foreach (string map in new[] { "Custom_EnchantedGrove", "Custom_GrandpasShed", "Custom_GrandpasShedRuins" })
                ContentCore.BaseAssets.TryAdd("Maps/" + map, () => xTile.Map.CreateBlank(map, 40, 30));
            ContentCore.BaseAssets.TryAdd("Data/FishPondData", () => new List<StardewValley.GameData.FishPonds.FishPondData>());
        }
    }
}
