// Stand-in for the game's crop data (Data/Crops).
namespace StardewValley.GameData.Crops
{
    public partial class CropData
    {
        public List<string> Seasons { get; set; } = new();
        public List<int> DaysInPhase { get; set; } = new();
        public int RegrowDays { get; set; } = -1;
        public string? HarvestItemId { get; set; }
        public int HarvestMinStack { get; set; } = 1;
        public int HarvestMaxStack { get; set; } = 1;
        public int HarvestMinQuality { get; set; }
        public int? HarvestMaxQuality { get; set; }
        public float HarvestMaxIncreasePerFarmingLevel { get; set; }
        public double ExtraHarvestChance { get; set; }
    }
}
