// Stand-in for the game's building data (Data/Buildings entries): size, cost, materials, build days and upgrade source.
using Microsoft.Xna.Framework;

namespace StardewValley.GameData.Buildings
{
    public partial class BuildingData
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Builder { get; set; } = "Robin";
        public string? BuildCondition { get; set; }
        public string? BuildingToUpgrade { get; set; }
        public int BuildCost { get; set; }
        public int BuildDays { get; set; }
        public List<BuildingMaterial>? BuildMaterials { get; set; }
        public Point Size { get; set; } = new(1, 1);
        public Point HumanDoor { get; set; } = new(-1, -1);
        public List<BuildingPlacementTile>? AdditionalPlacementTiles { get; set; }
    }

    public partial class BuildingMaterial
    {
        public string ItemId { get; set; } = "";
        public int Amount { get; set; }
    }

    public partial class BuildingPlacementTile
    {
        public Rectangle TileArea { get; set; }
    }
}
