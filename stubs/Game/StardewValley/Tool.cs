// Stand-in for the game's tools: a tool made by its constructor has its class's item id; a tool used on a tile reaches the object there, which comes off to the player if its tool action says so.
namespace StardewValley
{
    public abstract partial class Tool : Item
    {
        public override string TypeDefinitionId => "(T)";
        public override Item getOne() => (Item)this.MemberwiseClone();

        public virtual void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            var tile = new Microsoft.Xna.Framework.Vector2(x / 64, y / 64);
            if (location.objects.TryGetValue(tile, out Object obj) && obj.performToolAction(this))
            {
                location.objects.Remove(tile);
                who.addItemToInventoryBool(obj);
            }
        }

        protected Tool() => this.ItemId = this.GetType().Name;
    }
}
