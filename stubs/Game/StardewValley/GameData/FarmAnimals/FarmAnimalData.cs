// Stand-in for the game's farm animal data (Data/FarmAnimals); ProduceItemId is the stand-in's own: what a grown, fed animal has ready each morning.
namespace StardewValley.GameData.FarmAnimals
{
    public enum FarmAnimalHarvestType { DropOvernight, HarvestWithTool, DigUp }

    public partial class FarmAnimalData
    {
        public string? DisplayName { get; set; }
        public string? House { get; set; }
        public FarmAnimalHarvestType HarvestType { get; set; }
        public string? HarvestTool { get; set; }
        public string? ProduceItemId { get; set; }
        public int GrassEatAmount { get; set; } = 2;
        public int DaysToMature { get; set; } = 1;
    }
}
