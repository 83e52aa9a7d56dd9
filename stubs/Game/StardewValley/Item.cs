// Stand-in for the game's items: Item and Object hold their ids, stack, modData and tile, with the few behaviours the mods rely on.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Mods;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley
{
    public abstract partial class Item : ISalable
    {
        public readonly NetString itemId = new();
        public readonly NetString netName = new();
        public readonly NetInt stack = new(1);
        public readonly NetInt quality = new();
        public readonly NetInt category = new();
        public readonly NetInt parentSheetIndex = new();

        public ModDataDictionary modData { get; } = new();
        public abstract string TypeDefinitionId { get; }
        public string ItemId { get => this.itemId.Value; set => this.itemId.Value = value; }
        public string QualifiedItemId => this.TypeDefinitionId + this.ItemId;
        public virtual string Name { get => this.netName.Value; set => this.netName.Value = value; }
        /// <summary>
        /// Gives the internal name in this stub, while the game shows a translated display name.
        /// </summary>
        public virtual string DisplayName => this.Name;
        public virtual int Stack { get => this.stack.Value; set => this.stack.Value = value; }
        public int Quality { get => this.quality.Value; set => this.quality.Value = value; }
        public int Category { get => this.category.Value; set => this.category.Value = value; }
        public int ParentSheetIndex { get => this.parentSheetIndex.Value; set => this.parentSheetIndex.Value = value; }

        public virtual int maximumStackSize() => 999;
        public abstract Item getOne();
        public virtual bool canStackWith(ISalable other) => other is Item item && item.QualifiedItemId == this.QualifiedItemId && item.Quality == this.Quality && this.maximumStackSize() > 1;
        public override string ToString() => $"{this.QualifiedItemId} {this.Name} x{this.Stack}";

        /// <summary>
        /// Draws nothing in this stub, unlike the game, which draws the item's sprite.
        /// </summary>
        public virtual void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize) { }
    }

    public partial interface ISalable
    {
        string Name { get; }
        string DisplayName { get; }
        int Stack { get; set; }
    }

    public partial class Object : Item
    {
        public readonly NetBool bigCraftable = new();
        public readonly NetString type = new();
        public readonly NetVector2 tileLocation = new();
        public readonly NetRef<Object> heldObject = new();
        public readonly NetInt minutesUntilReady = new();
        public readonly NetBool readyForHarvest = new();
        public readonly NetString signText = new();
        public readonly NetInt price = new();

        public Object() { }

        /// <summary>
        /// isRecipe and price are ignored here, unlike the game's constructor, which applies them.
        /// </summary>
        public Object(string itemId, int initialStack, bool isRecipe = false, int price = -1, int quality = 0)
        {
            this.ItemId = itemId;
            this.Stack = initialStack;
            this.Quality = quality;
            ItemRegistry.ApplyData(this);
        }

        public Object(Vector2 tileLocation, string itemId, bool isRecipe = false)
        {
            this.ItemId = itemId;
            this.bigCraftable.Value = true;
            this.TileLocation = tileLocation;
            ItemRegistry.ApplyData(this);
        }

        public override string TypeDefinitionId => this.bigCraftable.Value ? "(BC)" : "(O)";
        public GameLocation? Location { get; set; }
        public Vector2 TileLocation { get => this.tileLocation.Value; set => this.tileLocation.Value = value; }
        public string Type { get => this.type.Value; set => this.type.Value = value; }
        public int MinutesUntilReady { get => this.minutesUntilReady.Value; set => this.minutesUntilReady.Value = value; }

        public override Item getOne()
        {
            var copy = new Object { ItemId = this.ItemId, Name = this.Name, Type = this.Type, Category = this.Category, Quality = this.Quality };
            copy.bigCraftable.Value = this.bigCraftable.Value;
            copy.price.Value = this.price.Value;
            foreach (var pair in this.modData.Pairs)
                copy.modData[pair.Key] = pair.Value;
            return copy;
        }

        public override int maximumStackSize() => this.bigCraftable.Value ? 999 : 999;
    }
}
