// Stand-in for the game's content: tool data that mods add tools to, chickens, strawberries and the coop and barn interiors.
using StardewValley.GameData.Crops;
using StardewValley.GameData.FarmAnimals;
using StardewValley.GameData.Objects;
using StardewValley.GameData.Tools;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterH9()
        {
            ExtendH034("Data/Tools", new Dictionary<string, ToolData>());
            ExtendH034("Data/FarmAnimals", new Dictionary<string, FarmAnimalData> { ["White Chicken"] = new() { DisplayName = "White Chicken", House = "Coop", DaysToMature = 3 } });
            ExtendH034("Data/Crops", new Dictionary<string, CropData> { ["745"] = new() { Seasons = new() { "spring" }, DaysInPhase = new() { 1, 1, 2, 2, 2 }, RegrowDays = 4, HarvestItemId = "400" } });
            ExtendH034("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["400"] = new() { Name = "Strawberry", Type = "Basic", Category = -79, Price = 120 },
                ["745"] = new() { Name = "Strawberry Seeds", Type = "Seeds", Category = -74, Price = 0 },
            });
            ContentCore.BaseAssets["Maps/Coop"] = () => xTile.Map.CreateBlank("Coop", 20, 10);
            ContentCore.BaseAssets["Maps/Barn"] = () => xTile.Map.CreateBlank("Barn", 22, 14);
        }
    }
}
