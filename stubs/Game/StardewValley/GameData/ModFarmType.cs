// Stand-in for the game's additional farm type data (Data/AdditionalFarms).
namespace StardewValley.GameData
{
    public partial class ModFarmType
    {
        public string Id { get; set; } = "";
        public string? MapName { get; set; }
        public string? IconTexture { get; set; }
        public string? WorldMapTexture { get; set; }
    }
}
