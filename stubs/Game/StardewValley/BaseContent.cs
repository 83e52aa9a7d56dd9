// Stand-in for the game's content files: the plainest data, maps and textures that the mods' jobs read.
using StardewValley;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        /// <summary>Registers every base asset; each file of the stand-in adds its own in a private static Register… method of this class.</summary>
        public static void Register()
        {
            ContentCore.BaseAssets["Data/Objects"] = () => new Dictionary<string, ObjectData>
            {
                ["388"] = new() { Name = "Wood", Type = "Basic", Category = -16, Price = 2 },
                ["390"] = new() { Name = "Stone", Type = "Basic", Category = -16, Price = 2 },
            };
            ContentCore.BaseAssets["Data/BigCraftables"] = () => new Dictionary<string, BigCraftableData>
            {
                ["130"] = new() { Name = "Chest", Price = 0 },
            };
            ContentCore.BaseAssets["Data/AdditionalFarms"] = () => new List<StardewValley.GameData.ModFarmType>();
            ContentCore.BaseAssets["Maps/Farm"] = () => xTile.Map.CreateBlank("Farm", 80, 65);
            ContentCore.BaseAssets["Maps/FarmHouse"] = () => xTile.Map.CreateBlank("FarmHouse", 20, 12);
            foreach (var method in typeof(BaseContent).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Where(m => m.Name.StartsWith("Register")))
                method.Invoke(null, null);
        }
    }
}
