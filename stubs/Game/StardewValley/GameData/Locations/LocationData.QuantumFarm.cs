// Stand-in for the game's location data (Data/Locations): the fish that spawn there.
namespace StardewValley.GameData.Locations
{
    public partial class LocationData
    {
        public List<SpawnFishData> Fish { get; set; } = new();
    }

    public partial class SpawnFishData
    {
        public string? Id { get; set; }
        public string? ItemId { get; set; }
        public string? Condition { get; set; }
    }
}
