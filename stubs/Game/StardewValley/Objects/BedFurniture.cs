// Stand-in for the game's beds.
namespace StardewValley.Objects
{
    public partial class BedFurniture : Furniture { }
}
