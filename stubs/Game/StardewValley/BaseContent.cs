// Stand-in for the game's content files: the plainest data, maps and textures that the mods' jobs read.
using StardewValley;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        /// <summary>The other standard locations of a new save, with their map sizes.</summary>
        public static readonly (string Name, int Width, int Height)[] OtherMaps =
        {
            ("Greenhouse", 20, 24), ("FarmCave", 17, 12), ("Cellar", 13, 20), ("Town", 120, 110), ("BusStop", 35, 30),
            ("Forest", 120, 120), ("Backwoods", 50, 40), ("Woods", 90, 75), ("Mountain", 135, 41), ("Beach", 104, 50),
        };

        /// <summary>Registers every base asset; each file of the stand-in adds its own in a private static Register… method of this class, called in this order (Robin's blueprints keep it).</summary>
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
            ContentCore.BaseAssets["Maps/Cabin"] = () => xTile.Map.CreateBlank("Cabin", 12, 10);
            foreach (var (name, width, height) in OtherMaps)
                ContentCore.BaseAssets["Maps/" + name] = () => xTile.Map.CreateBlank(name, width, height);
            RegisterBuildings(); RegisterMiniObelisksAndSigns(); RegisterValidation(); RegisterFarmhands(); RegisterTravel(); RegisterAnimalsAndCrops();
            RegisterBarnAnimals(); RegisterFarmhandsFixture(); RegisterSupplies(); RegisterHomeDoors(); RegisterAquariumFish();
        }

        private static void RegisterMiniObelisksAndSigns()
        {
            ExtendDictionaryAsset("Data/BigCraftables", new Dictionary<string, BigCraftableData>
            {
                ["238"] = new() { Name = "Mini-Obelisk", DisplayName = "Mini-Obelisk" },
                ["TextSign"] = new() { Name = "Text Sign", DisplayName = "Text Sign" },
            });
            ExtendDictionaryAsset("Strings/StringsFromCSFiles", new Dictionary<string, string> { ["OnlyPlaceOnFarm"] = "This can only be placed on a farm." });
        }

        /// <summary>Adds entries to a base dictionary asset, creating it if no other file did.</summary>
        private static void ExtendDictionaryAsset<T>(string name, Dictionary<string, T> entries)
        {
            Func<object>? previous = ContentCore.BaseAssets.GetValueOrDefault(name);
            ContentCore.BaseAssets[name] = () =>
            {
                var data = (Dictionary<string, T>?)previous?.Invoke() ?? new Dictionary<string, T>();
                foreach (var pair in entries)
                    data[pair.Key] = pair.Value;
                return data;
            };
        }
    }
}
