// Stand-in for the game's chests, crab pots, fish tanks, workbenches, hats and fences: the state HomesteadFarmhands uses.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewModdingAPI.Framework;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Network;

namespace StardewValley.Objects
{
    public partial class Chest
    {
        public enum SpecialChestTypes { None, MiniShippingBin, JunimoChest, AutoLoader, Enricher, BigChest }

        public readonly NetRef<Inventory> netItems = new(new Inventory());
        public readonly NetEnum<SpecialChestTypes> specialChestType = new();
        public readonly NetString globalInventoryId = new();
        public readonly NetColor playerChoiceColor = new();
        public readonly NetBool playerChest = new();
        public readonly NetLongDictionary<Inventory, NetRef<Inventory>> separateWalletItems = new();
        private readonly NetMutex mutex = new();

        public Chest() { }

        public Chest(bool playerChest, Vector2 tileLocation, string itemId = "130") : base(tileLocation, itemId)
        {
            this.playerChest.Value = playerChest;
            if (this.Name.Contains("Big"))
                this.SpecialChestType = SpecialChestTypes.BigChest;
        }

        public Chest(bool playerChest, string itemId = "130") : this(playerChest, Vector2.Zero, itemId) { }

        public Inventory Items => this.netItems.Value;
        public string? GlobalInventoryId { get => this.globalInventoryId.Value; set => this.globalInventoryId.Value = value!; }
        public SpecialChestTypes SpecialChestType { get => this.specialChestType.Value; set => this.specialChestType.Value = value; }
        public bool CanBeGrabbed { get; set; } = true;

        public NetMutex GetMutex() => this.mutex;
        /// <summary>
        /// Only BigChest gets 70 here, and every other type gets 36, while the game gives smaller
        /// capacities to types such as the Junimo chest and the mini shipping bin.
        /// </summary>
        public int GetActualCapacity() => this.SpecialChestType == SpecialChestTypes.BigChest ? 70 : 36;
        public bool isEmpty() => this.Items.All(i => i == null);
        public void clearNulls() => this.Items.RemoveEmptySlots();

        /// <summary>Adds an item to the chest's stacks and free slots; returns what didn't fit.</summary>
        public Item? addItem(Item item)
        {
            this.clearNulls();
            return this.Items.AddToStacks(item, this.GetActualCapacity());
        }

        public void ShowMenu() => Game1.activeClickableMenu = new ItemGrabMenu(this);

        /// <summary>Moves an item from the player's inventory into the chest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void grabItemFromInventory(Item item, Farmer who)
        {
            who.removeItemFromInventory(item);
            Item? left = this.addItem(item);
            if (left != null)
                who.addItemToInventory(left);
        }

        /// <summary>A tool hit knocks an empty chest off (the caller gives it back); a chest with items stays.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool performToolAction(Tool t) => this.isEmpty();
    }

    public partial class CrabPot : Object
    {
        public readonly NetRef<Object> bait = new();
        public int tileIndexToShow;
        public bool lidFlapping;
        public float lidFlapTimer;
        public float shakeTimer;
        public Vector2 shake;

        public CrabPot() : base(Vector2.Zero, "710") { this.bigCraftable.Value = false; }

        /// <summary>An empty pot needs bait, save for a player with the Luremaster profession (fishing's level-10 profession 11).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool NeedsBait(Farmer player) => this.bait.Value == null && player?.professions.Contains(11) != true;
    }

    public partial class FishTankFurniture : Furniture { }

    public partial class Workbench : Object
    {
        public Workbench() { }

        public Workbench(Vector2 tile) : base(tile, "208") { }
    }

    public partial class Hat : Item
    {
        public override string TypeDefinitionId => "(H)";
        public override Item getOne() => new Hat { ItemId = this.ItemId, Name = this.Name };
        /// <summary>
        /// Draws nothing in this stub, unlike the game's hat drawing.
        /// </summary>
        public void draw(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, int direction, bool useAnimalTexture = false) { }
    }
}

namespace StardewValley
{
    public partial class Fence : Object
    {
        public readonly NetFloat health = new();

        public Fence() { }

        public Fence(Vector2 tileLocation, string itemId, bool isGate) : base(tileLocation, itemId)
        {
            this.bigCraftable.Value = false;
            this.health.Value = 10;
        }
    }

    public partial class Farmer
    {
        public readonly NetRef<Objects.Hat> hat = new();
    }
}

namespace StardewValley.Network
{
    public partial class NetMutex : INetSerializable
    {
        /// <summary>
        /// This mutex is a local flag, so a request succeeds or fails at once and IsLockHeld equals
        /// IsLocked, while the game's mutex negotiates with other players and tells a lock held by
        /// someone else apart.
        /// </summary>
        private bool locked;

        public bool IsLocked() => this.locked;
        public bool IsLockHeld() => this.locked;

        public void RequestLock(Action? acquired = null, Action? failed = null)
        {
            if (this.locked)
            {
                failed?.Invoke();
                return;
            }
            this.locked = true;
            acquired?.Invoke();
        }

        public void ReleaseLock() => this.locked = false;
        public void Update(GameLocation location) { }
    }
}

namespace StardewValley.Menus
{
    public partial class ItemGrabMenu : IClickableMenu
    {
        public delegate void behaviorOnItemSelect(Item item, Farmer who);

        public InventoryMenu inventory = new();
        public behaviorOnItemSelect? behaviorFunction;
        public object? context;

        public ItemGrabMenu(Objects.Chest chest)
        {
            this.context = chest;
            this.behaviorFunction = chest.grabItemFromInventory;
            HostOutput.Print("Menu", $"ItemGrabMenu: {chest.DisplayName} ({chest.Items.Count(i => i != null)}/{chest.GetActualCapacity()} slots)");
        }
    }

    public partial class InventoryMenu : IClickableMenu
    {
        public delegate bool highlightThisItem(Item i);

        public highlightThisItem? highlightMethod;
    }

    public abstract partial class IClickableMenu
    {
        public onExit? exitFunction;
    }
}

namespace StardewValley.Objects
{
    public partial class Chest
    {
        public bool isTemporarilyInvisible;
    }
}

namespace StardewValley
{
    public partial class Object
    {
        public bool IsScarecrow() => this.bigCraftable.Value && this.Name.Contains("arecrow");
    }

    public partial class Fence
    {
        public readonly NetBool repairQueued = new();

        public void repair() => this.repairQueued.Value = true;

        public void PerformRepairIfNecessary()
        {
            if (this.repairQueued.Value)
            {
                this.health.Value = 10;
                this.repairQueued.Value = false;
            }
        }
    }
}

namespace StardewValley.Tools
{
    public partial class MeleeWeapon
    {
        public bool isScythe() => this.ItemId is "47" or "53" or "66";
    }
}
