// Stand-in for the game's fish pond data (Data/FishPondData).
namespace StardewValley.GameData.FishPonds
{
    public partial class FishPondData
    {
        public string Id { get; set; } = "";
    }
}
