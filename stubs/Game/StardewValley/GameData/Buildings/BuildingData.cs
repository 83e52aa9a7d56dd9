// Stand-in for the game's building data (Data/Buildings): the fields that the mods read and edit.
using Microsoft.Xna.Framework;

namespace StardewValley.GameData.Buildings
{
    public partial class BuildingData
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string? Texture { get; set; }
        public Point Size { get; set; } = new(1, 1);
        public Rectangle SourceRect { get; set; }
        public Point SeasonOffset { get; set; }
        public Vector2 DrawOffset { get; set; }
        public Point HumanDoor { get; set; } = new(-1, -1);
        public Rectangle AnimalDoor { get; set; } = new(-1, -1, 0, 0);
        public string? IndoorMap { get; set; }
        public string? IndoorMapType { get; set; }
        public string? Builder { get; set; } = "Robin";
        public int BuildCost { get; set; }
        public int BuildDays { get; set; }
        public string? BuildingToUpgrade { get; set; }
        public string? BuildCondition { get; set; }
        public bool MagicalConstruction { get; set; }
        public int HayCapacity { get; set; }
        public List<BuildingMaterial> BuildMaterials { get; set; } = new();
        public List<BuildingSkin> Skins { get; set; } = new();
        public List<BuildingDrawLayer> DrawLayers { get; set; } = new();
        public Dictionary<string, string>? CustomFields { get; set; }
        public List<BuildingPlacementTile>? AdditionalPlacementTiles { get; set; }
    }

    public partial class BuildingMaterial
    {
        public string? Id { get; set; }
        public string ItemId { get; set; } = "";
        public int Amount { get; set; }
    }

    public partial class BuildingSkin { public string Id { get; set; } = ""; }

    public partial class BuildingDrawLayer { public string Id { get; set; } = ""; }

    public partial class BuildingPlacementTile
    {
        public Rectangle TileArea { get; set; }
    }
}
