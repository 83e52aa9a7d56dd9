// Stand-in for the game's content that the Farmhands validation fixture reads: tools, items and the Beach's water.
namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterFarmhandsFixture()
        {
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, StardewValley.GameData.Objects.ObjectData> { ["0"] = new() { Name = "Weeds", Type = "Litter", Category = 0 } });
            ExtendDictionaryAsset("Data/Tools", new Dictionary<string, StardewValley.GameData.Tools.ToolData> { ["PrismaticPickaxe"] = new() { ClassName = "Pickaxe", Name = "Prismatic Pickaxe", UpgradeLevel = 5 }, ["PrismaticAxe"] = new() { ClassName = "Axe", Name = "Prismatic Axe", UpgradeLevel = 5 } });
            Func<object> beach = ContentCore.BaseAssets["Maps/Beach"];
            ContentCore.BaseAssets["Maps/Beach"] = () =>
            {
                var map = (xTile.Map)beach();
                xTile.Layers.Layer back = map.GetLayer("Back")!;
                // Every Back tile from row 40 down is water here, a straight band, unlike the
                // game's uneven shoreline.
                for (int x = 0; x < back.LayerWidth; x++)
                    for (int y = 40; y < back.LayerHeight; y++)
                        back.Tiles[x, y]!.Properties["Water"] = new xTile.ObjectModel.PropertyValue("T");
                return map;
            };
        }
    }
}
