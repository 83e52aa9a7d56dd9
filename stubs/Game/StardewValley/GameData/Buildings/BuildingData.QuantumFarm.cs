// Stand-in for the game's building data (Data/Buildings).
namespace StardewValley.GameData.Buildings
{
    public partial class BuildingData { }
}
