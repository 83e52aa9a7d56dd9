// Stand-in for the game's building data, building materials and menu strings (Data/Buildings, Data/Objects, Strings/StringsFromCSFiles).
using Microsoft.Xna.Framework;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterBuildings()
        {
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["709"] = new() { Name = "Hardwood", Type = "Basic", Category = -16, Price = 15 },
                ["330"] = new() { Name = "Clay", Type = "Basic", Category = -16, Price = 20 },
                ["334"] = new() { Name = "Copper Bar", Type = "Basic", Category = -15, Price = 60 },
                ["335"] = new() { Name = "Iron Bar", Type = "Basic", Category = -15, Price = 120 },
            });
            ExtendDictionaryAsset("Strings/StringsFromCSFiles", new Dictionary<string, string> { ["LoadGameMenu.cs.11020"] = "{0}g" });
            // Upgrades reuse the base interiors here: Big and Deluxe Coop open the Coop map, and
            // Big and Deluxe Barn open the Barn map, where the game gives each tier its own map
            // (Coop2, Coop3, Barn2, Barn3). The Pet Bowl costs wood here; the game's costs
            // hardwood.
            ExtendDictionaryAsset("Data/Buildings", new Dictionary<string, BuildingData>
            {
                ["Coop"] = Home(Blueprint("Coop", 4000, 3, 6, 3, new Point(2, 2), null, null, ("(O)388", 300), ("(O)390", 100)), "Coop", "StardewValley.AnimalHouse"),
                ["Big Coop"] = Home(Blueprint("Big Coop", 10000, 3, 6, 3, new Point(2, 2), "Coop", null, ("(O)388", 400), ("(O)390", 150)), "Coop", "StardewValley.AnimalHouse"),
                ["Deluxe Coop"] = Home(Blueprint("Deluxe Coop", 20000, 3, 6, 3, new Point(2, 2), "Big Coop", null, ("(O)388", 500), ("(O)390", 200)), "Coop", "StardewValley.AnimalHouse"),
                ["Barn"] = Home(Blueprint("Barn", 6000, 3, 7, 4, new Point(3, 3), null, null, ("(O)388", 350), ("(O)390", 150)), "Barn", "StardewValley.AnimalHouse"),
                ["Big Barn"] = Home(Blueprint("Big Barn", 12000, 3, 7, 4, new Point(3, 3), "Barn", null, ("(O)388", 450), ("(O)390", 200)), "Barn", "StardewValley.AnimalHouse"),
                ["Deluxe Barn"] = Home(Blueprint("Deluxe Barn", 25000, 3, 7, 4, new Point(3, 3), "Big Barn", null, ("(O)388", 550), ("(O)390", 300)), "Barn", "StardewValley.AnimalHouse"),
                ["Stable"] = Blueprint("Stable", 10000, 2, 4, 2, new Point(-1, -1), null, null, ("(O)709", 100), ("(O)335", 5)),
                ["Silo"] = Blueprint("Silo", 100, 3, 3, 3, new Point(-1, -1), null, null, ("(O)390", 100), ("(O)330", 10), ("(O)334", 5)),
                ["Shed"] = Blueprint("Shed", 15000, 2, 7, 3, new Point(3, 2), null, null, ("(O)388", 300)),
                ["Farmhouse"] = Blueprint("Farmhouse", 0, 0, 9, 6, new Point(5, 5), null, "FALSE"),
                ["Cabin"] = Home(Blueprint("Cabin", 100, 2, 5, 3, new Point(2, 2), null, null, ("(O)388", 10)), "Cabin", "StardewValley.Locations.Cabin"),
                ["Greenhouse"] = Blueprint("Greenhouse", 0, 0, 7, 6, new Point(3, 5), null, "FALSE"),
                ["Pet Bowl"] = Blueprint("Pet Bowl", 5000, 2, 2, 2, new Point(-1, -1), null, null, ("(O)388", 25)),
                ["Shipping Bin"] = Blueprint("Shipping Bin", 250, 0, 2, 1, new Point(-1, -1), null, null, ("(O)388", 150)),
                ["FlashShifter.StardewValleyExpandedCP_PremiumCoop"] = Blueprint("Premium Coop", 40000, 4, 8, 4, new Point(3, 3), null, "FALSE", ("(O)709", 200), ("(O)390", 300)),
                ["FlashShifter.StardewValleyExpandedCP_PremiumBarn"] = Blueprint("Premium Barn", 50000, 4, 9, 5, new Point(4, 4), null, "FALSE", ("(O)709", 250), ("(O)390", 400)),
            });
        }

        private static BuildingData Home(BuildingData data, string indoorMap, string indoorMapType)
        {
            data.IndoorMap = indoorMap;
            data.IndoorMapType = indoorMapType;
            return data;
        }

        /// <summary>
        /// Each description is just the name with a period, not the game's text.
        /// </summary>
        private static BuildingData Blueprint(string name, int cost, int days, int width, int height, Point door, string? upgradeFrom, string? condition, params (string Id, int Amount)[] materials)
            => new() { Name = name, Description = $"{name}.", BuildCost = cost, BuildDays = days, Size = new Point(width, height), HumanDoor = door, BuildingToUpgrade = upgradeFrom, BuildCondition = condition, BuildMaterials = materials.Select(m => new BuildingMaterial { ItemId = m.Id, Amount = m.Amount }).ToList() };
    }
}
