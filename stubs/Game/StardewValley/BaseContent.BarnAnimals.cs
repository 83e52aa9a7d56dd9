// Stand-in for the game's data of the barn animals that the Rancher milks and shears (Data/FarmAnimals) and of their produce (Data/Objects).
using StardewValley.GameData.FarmAnimals;
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterBarnAnimals()
        {
            // DaysToMature is 1 for both here; the game's cow takes 5 days and its sheep 4.
            ExtendDictionaryAsset("Data/FarmAnimals", new Dictionary<string, FarmAnimalData>
            {
                ["White Cow"] = new() { DisplayName = "White Cow", House = "Barn", HarvestType = FarmAnimalHarvestType.HarvestWithTool, HarvestTool = "MilkPail", ProduceItemId = "184", DaysToMature = 1 },
                ["Sheep"] = new() { DisplayName = "Sheep", House = "Barn", HarvestType = FarmAnimalHarvestType.HarvestWithTool, HarvestTool = "Shears", ProduceItemId = "440", DaysToMature = 1 },
            });
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["184"] = new() { Name = "Milk", Type = "Basic", Category = -6, Price = 125 },
                ["440"] = new() { Name = "Wool", Type = "Basic", Category = -18, Price = 340 },
            });
        }
    }
}
