// Stand-in for the game's greenhouse building on the farm.
namespace StardewValley.Buildings
{
    public partial class GreenhouseBuilding : Building { }
}
