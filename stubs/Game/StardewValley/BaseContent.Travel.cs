// Stand-in for the game's object data of the natural debris that QuantumFarm's plots hold and clear (Data/Objects), Robin's menu strings (Strings/Locations, Strings/UI), the farm cave event (Data/Events/Farm),
// the return scepter (Data/Tools) and the exits of the maps beside the farm (their Warp map property).
using StardewValley.GameData.Objects;
using StardewValley.GameData.Tools;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterTravel()
        {
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["294"] = new() { Name = "Twig", Type = "Litter", Category = 0 },
                ["295"] = new() { Name = "Twig", Type = "Litter", Category = 0 },
                ["343"] = new() { Name = "Stone", Type = "Litter", Category = 0 },
                ["450"] = new() { Name = "Stone", Type = "Litter", Category = 0 },
                ["674"] = new() { Name = "Weeds", Type = "Litter", Category = 0 },
                ["688"] = new() { Name = "Warp Totem: Farm", Type = "Basic", Category = 0, Price = 20 },
            });
            ExtendDictionaryAsset("Strings/Locations", new Dictionary<string, string>
            {
                ["ScienceHouse_CarpenterMenu"] = "Robin: What can I do for you?",
                ["ScienceHouse_CarpenterMenu_Shop"] = "Shop",
                ["ScienceHouse_CarpenterMenu_UpgradeHouse"] = "Upgrade House",
                ["ScienceHouse_CarpenterMenu_UpgradeCabin"] = "Upgrade Cabin",
                ["ScienceHouse_CarpenterMenu_CommunityUpgrade"] = "Community Upgrade",
                ["ScienceHouse_CarpenterMenu_RenovateHouse"] = "Renovate House",
                ["ScienceHouse_CarpenterMenu_RenovateCabin"] = "Renovate Cabin",
                ["ScienceHouse_CarpenterMenu_Construct"] = "Construct Farm Buildings",
                ["ScienceHouse_CarpenterMenu_Leave"] = "Leave",
            });
            ExtendDictionaryAsset("Data/BigCraftables", new Dictionary<string, StardewValley.GameData.BigCraftables.BigCraftableData> { ["128"] = new() { Name = "Mushroom Box" }, ["Dehydrator"] = new() { Name = "Dehydrator" } });
            ExtendDictionaryAsset("Data/Events/Farm", new Dictionary<string, string> { ["65/H"] = "none/-1000 -1000/farmer 8 8 0 Demetrius 8 6 2/end" });
            ExtendDictionaryAsset("Data/Tools", new Dictionary<string, ToolData> { ["ReturnScepter"] = new() { ClassName = "Wand", Name = "Return Scepter", DisplayName = "Return Scepter" } });
            // Each map gets one warp to the Farm here, while the game's maps also carry warps to
            // other places.
            foreach (var (name, warp) in new[] { ("BusStop", "0 23 Farm 79 17"), ("Forest", "68 0 Farm 41 64"), ("Backwoods", "14 39 Farm 40 0") })
            {
                Func<object> blank = ContentCore.BaseAssets["Maps/" + name];
                ContentCore.BaseAssets["Maps/" + name] = () =>
                {
                    var map = (xTile.Map)blank();
                    map.Properties["Warp"] = new xTile.ObjectModel.PropertyValue(warp);
                    return map;
                };
            }
            ExtendDictionaryAsset("Strings/UI", new Dictionary<string, string> { ["NotEnoughMoney3"] = "You don't have enough money." });
        }
    }
}
