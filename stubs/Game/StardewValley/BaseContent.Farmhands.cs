// Stand-in for the game's shops and the items HomesteadFarmhands' jobs name (Data/Shops, Data/Objects, Data/BigCraftables).
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Crops;
using StardewValley.GameData.FruitTrees;
using StardewValley.GameData.Machines;
using StardewValley.GameData.Objects;
using StardewValley.GameData.Tools;
using StardewValley.GameData.WildTrees;
using StardewValley.GameData.Shops;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterFarmhands()
        {
            // Each shop lists only two items here; the game's AnimalShop and Carpenter stocks are
            // longer.
            ExtendDictionaryAsset("Data/Shops", new Dictionary<string, ShopData>
            {
                ["AnimalShop"] = new() { Items = { new() { Id = "(O)178", ItemId = "(O)178" }, new() { Id = "(BC)165", ItemId = "(BC)165" } } },
                ["Carpenter"] = new() { Items = { new() { Id = "(O)388", ItemId = "(O)388" }, new() { Id = "(O)390", ItemId = "(O)390" } } },
            });
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["178"] = new() { Name = "Hay", Type = "Basic", Category = 0, Price = 50 },
                ["428"] = new() { Name = "Cloth", Type = "Basic", Category = -26, Price = 470 },
                ["472"] = new() { Name = "Parsnip Seeds", Type = "Seeds", Category = -74, Price = 10 },
                ["24"] = new() { Name = "Parsnip", Type = "Basic", Category = -75, Price = 35 },
                ["628"] = new() { Name = "Cherry Sapling", Type = "Basic", Category = -74, Price = 850 },
                ["685"] = new() { Name = "Bait", Type = "Basic", Category = -21, Price = 1 },
                ["16"] = new() { Name = "Wild Horseradish", Type = "Basic", Category = -81, Price = 50 },
                ["715"] = new() { Name = "Lobster", Type = "Fish", Category = -4, Price = 120 },
                ["176"] = new() { Name = "Egg", Type = "Basic", Category = -5, Price = 50 },
                ["309"] = new() { Name = "Acorn", Type = "Basic", Category = -74, Price = 20 },
                ["310"] = new() { Name = "Maple Seed", Type = "Basic", Category = -74, Price = 5 },
            });
            // This is an empty entry with no seasons or fruit, unlike the game's cherry tree.
            ExtendDictionaryAsset("Data/FruitTrees", new Dictionary<string, FruitTreeData> { ["628"] = new() });
            ExtendDictionaryAsset("Data/Crops", new Dictionary<string, CropData> { ["472"] = new() { Seasons = { "spring" }, DaysInPhase = { 1, 1, 1, 1 }, HarvestItemId = "24" } });
            ExtendDictionaryAsset("Data/WildTrees", new Dictionary<string, WildTreeData> { ["1"] = new() { SeedItemId = "(O)309" }, ["2"] = new() { SeedItemId = "(O)310" } });
            ExtendDictionaryAsset("Data/Tools", new Dictionary<string, ToolData> { ["Hoe"] = new() { ClassName = "Hoe", Name = "Hoe" }, ["WateringCan"] = new() { ClassName = "WateringCan", Name = "Watering Can" } });
            ExtendDictionaryAsset("Data/Machines", new Dictionary<string, MachineData>());
            ExtendDictionaryAsset("Data/BigCraftables", new Dictionary<string, BigCraftableData> { ["165"] = new() { Name = "Auto-Grabber", DisplayName = "Auto-Grabber" } });
        }
    }
}
