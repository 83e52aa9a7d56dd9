// Stand-in for the game's big craftable data (Data/BigCraftables).
namespace StardewValley.GameData.BigCraftables
{
    public partial class BigCraftableData
    {
        public int Fragility { get; set; }
        public bool CanBePlacedOutdoors { get; set; }
        public bool CanBePlacedIndoors { get; set; }
        public bool IsLamp { get; set; }
        public List<string>? ContextTags { get; set; }
    }
}
