// Stand-in for the game's location data model.
namespace StardewValley.GameData.Locations
{
    public partial class LocationData { }
}
