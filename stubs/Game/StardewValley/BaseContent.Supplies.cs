// Stand-in for the game's fence and fertilizer items that HomesteadFarmhands' SUPPLIES allow-list takes (Data/Objects).
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterSupplies()
        {
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["322"] = new() { Name = "Wood Fence", Type = "Crafting", Category = -8, Price = 1 },
                ["368"] = new() { Name = "Basic Fertilizer", Type = "Basic", Category = -19, Price = 2 },
            });
        }
    }
}
