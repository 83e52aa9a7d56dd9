// Stand-in for the game's location context data model.
namespace StardewValley.GameData.LocationContexts
{
    public partial class LocationContextData { }
}
