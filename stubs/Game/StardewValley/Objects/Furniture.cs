// Stand-in for the game's furniture and chests.
namespace StardewValley.Objects
{
    public partial class Furniture : Object
    {
        public override string TypeDefinitionId => "(F)";
    }

    public partial class Chest : Object { }
}
