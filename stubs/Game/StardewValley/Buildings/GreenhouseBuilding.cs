// Stand-in for the game's greenhouse building: its interior is the non-instanced Greenhouse location, as its building data says.
namespace StardewValley.Buildings
{
    public partial class GreenhouseBuilding
    {
        public GreenhouseBuilding() => this.nonInstancedIndoorsName.Value = "Greenhouse";
    }
}
