// Stand-in for the game's inventories: counting and removing items by qualified id.
namespace StardewValley.Inventories
{
    public partial class Inventory
    {
        public int CountId(string itemId) => this.items.Where(i => i?.QualifiedItemId == itemId).Sum(i => i!.Stack);

        public bool ContainsId(string itemId, int minimum = 1) => this.CountId(itemId) >= minimum;

        /// <summary>Removes up to a count of an item from its stacks, emptying spent slots; returns how many were removed.</summary>
        public int ReduceId(string itemId, int count)
        {
            int removed = 0;
            for (int i = 0; i < this.items.Count && removed < count; i++)
            {
                if (this.items[i] is not { } item || item.QualifiedItemId != itemId)
                    continue;
                int take = Math.Min(item.Stack, count - removed);
                item.Stack -= take;
                removed += take;
                if (item.Stack <= 0)
                    this.items[i] = null;
            }
            return removed;
        }
    }
}
