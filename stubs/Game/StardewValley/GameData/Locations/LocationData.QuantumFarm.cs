// Stand-in for the game's location data (Data/Locations).
namespace StardewValley.GameData.Locations
{
    public partial class LocationData { }
}
