// Stand-in for the game's players: inventory, money, ids and the flags and lists the mods read.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Inventories;

namespace StardewValley
{
    public partial class Farmer : Character
    {
        public readonly NetLong uniqueMultiplayerID = new();
        public readonly NetInt money = new(500);
        public readonly NetStringHashSet mailReceived = new();
        public readonly NetStringHashSet eventsSeen = new();
        public readonly NetString homeLocation = new("FarmHouse");

        public Farmer() { }

        public Farmer(string name, long id, bool isMainPlayer)
        {
            this.Name = name;
            this.uniqueMultiplayerID.Value = id;
            this.IsMainPlayer = isMainPlayer;
        }

        public long UniqueMultiplayerID { get => this.uniqueMultiplayerID.Value; set => this.uniqueMultiplayerID.Value = value; }
        public bool IsMainPlayer { get; set; }
        public bool isActive() => Game1.getOnlineFarmers().Contains(this);
        /// <summary>
        /// Money is the player's own field here even when wallets are shared. The game reads the
        /// team's money unless separate wallets are on.
        /// </summary>
        public int Money { get => this.money.Value; set => this.money.Value = value; }
        public Inventory Items { get; } = new();
        public int MaxItems { get; set; } = 36;
        /// <summary>
        /// Assigning ActiveItem does nothing here, while in the game it changes the held item.
        /// </summary>
        public Item? ActiveItem { get => this.CurrentItem; set { } }
        public int CurrentToolIndex { get; set; }
        public Item? CurrentItem => this.CurrentToolIndex < this.Items.Count ? this.Items[this.CurrentToolIndex] : null;

        /// <summary>Adds an item to the first stack it fits, then the first free slot; returns whether it all fit.</summary>
        public bool addItemToInventoryBool(Item item, bool makeActiveObject = false) => this.addItemToInventory(item) == null;

        public Item? addItemToInventory(Item item)
        {
            Item? left = this.Items.AddToStacks(item, this.MaxItems);
            if (left != item || left == null)
                StardewModdingAPI.Framework.GameEvents.InventoryChanged(this, new[] { item }, Array.Empty<Item>());
            return left;
        }

        public void removeItemFromInventory(Item which)
        {
            int index = this.Items.IndexOf(which);
            if (index >= 0)
            {
                this.Items[index] = null;
                StardewModdingAPI.Framework.GameEvents.InventoryChanged(this, Array.Empty<Item>(), new[] { which });
            }
        }

        /// <summary>
        /// Only received mail counts here. The game also counts mail waiting in the mailbox or
        /// queued for tomorrow.
        /// </summary>
        public bool hasOrWillReceiveMail(string id) => this.mailReceived.Contains(id);

        public int HouseUpgradeLevel { get => this.houseUpgradeLevel.Value; set => this.houseUpgradeLevel.Value = value; }

        public int freezePause;

        public bool CanMove { get; set; } = true;
    }
}

namespace StardewValley.Inventories
{
    public partial class Inventory : IList<Item?>
    {
        private readonly List<Item?> items = new();

        public Item? this[int index] { get => this.items[index]; set => this.items[index] = value; }
        public int Count => this.items.Count;
        public bool IsReadOnly => false;
        public void Add(Item? item) => this.items.Add(item);
        public void Clear() => this.items.Clear();
        public bool Contains(Item? item) => this.items.Contains(item);
        public void CopyTo(Item?[] array, int arrayIndex) => this.items.CopyTo(array, arrayIndex);
        public IEnumerator<Item?> GetEnumerator() => this.items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
        public int IndexOf(Item? item) => this.items.IndexOf(item);
        public void Insert(int index, Item? item) => this.items.Insert(index, item);
        public bool Remove(Item? item) => this.items.Remove(item);
        public void RemoveAt(int index) => this.items.RemoveAt(index);
        public void RemoveEmptySlots() => this.items.RemoveAll(i => i == null);
        public int CountItemStacks() => this.items.Count(i => i != null);

        /// <summary>Merges an item into matching stacks, then an empty slot within the capacity; returns what didn't fit.</summary>
        public Item? AddToStacks(Item item, int capacity)
        {
            foreach (Item? stack in this.items)
            {
                if (stack != null && stack.canStackWith(item))
                {
                    int moved = Math.Min(item.Stack, stack.maximumStackSize() - stack.Stack);
                    stack.Stack += moved;
                    item.Stack -= moved;
                    if (item.Stack <= 0)
                        return null;
                }
            }
            int empty = this.items.IndexOf(null);
            if (empty >= 0)
                this.items[empty] = item;
            else if (this.items.Count < capacity)
                this.items.Add(item);
            else
                return item;
            return null;
        }
    }
}
