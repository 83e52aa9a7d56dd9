// Stand-in for the context of Utility.ForEachItem's callback: the item found and how to remove it from where it lies.
namespace StardewValley.Internal
{
    public readonly partial struct ForEachItemContext
    {
        private readonly Action removeItem;

        public ForEachItemContext(Item item, Action removeItem)
        {
            this.Item = item;
            this.removeItem = removeItem;
        }

        public Item Item { get; }
        public void RemoveItem() => this.removeItem();
    }
}

namespace StardewValley.Delegates
{
    public delegate bool ForEachItemDelegate(in Internal.ForEachItemContext context);
}
