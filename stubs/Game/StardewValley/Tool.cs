// Stand-in for the game's tools.
namespace StardewValley
{
    public abstract partial class Tool : Item
    {
        public override string TypeDefinitionId => "(T)";
        public override Item getOne() => (Item)this.MemberwiseClone();
    }
}
