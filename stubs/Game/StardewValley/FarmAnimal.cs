// Stand-in for the game's farm animals.
namespace StardewValley
{
    public partial class FarmAnimal : Character { }
}
