// Stand-in for the game's item registry: creates items from qualified ids, with names from Data/Objects and Data/BigCraftables; tools from Data/Tools, of the class their data names; weapons (W) by id alone.
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Tools;

namespace StardewValley
{
    public static partial class ItemRegistry
    {
        public const string type_object = "(O)";
        public const string type_bigCraftable = "(BC)";

        /// <summary>
        /// Only the (F), (T), (W) and (BC) prefixes are told apart, so any other id becomes a plain
        /// Object, and an id missing from the object data still gives an Object named after its id.
        /// The game builds each item type from its own data and gives an error item, or null when
        /// allowNull is set, for unknown ids.
        /// </summary>
        public static Item Create(string itemId, int amount = 1, int quality = 0, bool allowNull = false)
        {
            bool big = itemId.StartsWith(type_bigCraftable);
            string id = itemId.StartsWith('(') ? itemId[(itemId.IndexOf(')') + 1)..] : itemId;
            if (itemId.StartsWith("(F)"))
                return new Objects.Furniture { ItemId = id, Name = id, Stack = amount };
            if (itemId.StartsWith("(T)"))
                return CreateTool(id);
            if (itemId.StartsWith("(W)"))
                return new Tools.MeleeWeapon(id) { Name = id };
            var item = new Object(id, amount, quality: quality);
            item.bigCraftable.Value = big;
            ApplyData(item);
            return item;
        }

        public static T Create<T>(string itemId, int amount = 1, int quality = 0, bool allowNull = false) where T : Item => (T)Create(itemId, amount, quality, allowNull);

        /// <summary>Whether the game data has an entry for a qualified or unqualified item id.</summary>
        public static bool HasData(string itemId)
        {
            // Any id without the (BC) prefix is looked up in Data/Objects only, unlike the game,
            // which checks the data of every item type.
            string id = itemId.StartsWith('(') ? itemId[(itemId.IndexOf(')') + 1)..] : itemId;
            return itemId.StartsWith(type_bigCraftable)
                ? Game1.content.Load<Dictionary<string, BigCraftableData>>("Data/BigCraftables").ContainsKey(id)
                : Game1.content.Load<Dictionary<string, GameData.Objects.ObjectData>>("Data/Objects").ContainsKey(id);
        }

        /// <summary>Fills an object's name, type and category from the game data.</summary>
        internal static void ApplyData(Object item)
        {
            if (item.bigCraftable.Value)
            {
                if (Game1.content.Load<Dictionary<string, BigCraftableData>>("Data/BigCraftables").TryGetValue(item.ItemId, out BigCraftableData? data))
                {
                    item.Name = data.Name;
                    item.Type = "Crafting";
                }
            }
            else if (Game1.content.Load<Dictionary<string, GameData.Objects.ObjectData>>("Data/Objects").TryGetValue(item.ItemId, out var data))
            {
                item.Name = data.Name;
                item.Type = data.Type;
                item.Category = data.Category;
                item.price.Value = data.Price;
            }
            item.Name ??= item.ItemId;
        }

        private static Tool CreateTool(string id)
        {
            ToolData data = Game1.content.Load<Dictionary<string, ToolData>>("Data/Tools")[id];
            var tool = (Tool)Activator.CreateInstance(typeof(Tool).Assembly.GetType("StardewValley.Tools." + data.ClassName)!)!;
            tool.ItemId = id;
            tool.Name = data.Name;
            return tool;
        }
    }

    /// <summary>Blank placeholder textures: real ones when a graphics device exists, else size-only objects.</summary>
    public static class TextureFactory
    {
        public static Func<int, int, Microsoft.Xna.Framework.Graphics.Texture2D>? CreateWithDevice { get; set; }

        public static Microsoft.Xna.Framework.Graphics.Texture2D Create(int width, int height)
        {
            if (CreateWithDevice != null)
                return CreateWithDevice(width, height);
            var texture = (Microsoft.Xna.Framework.Graphics.Texture2D)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Microsoft.Xna.Framework.Graphics.Texture2D));
            typeof(Microsoft.Xna.Framework.Graphics.Texture2D).GetField("width", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(texture, width);
            typeof(Microsoft.Xna.Framework.Graphics.Texture2D).GetField("height", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(texture, height);
            return texture;
        }

        /// <summary>A placeholder of a PNG file's size, read from its header.</summary>
        public static Microsoft.Xna.Framework.Graphics.Texture2D FromPng(string path)
        {
            byte[] header = new byte[24];
            using (FileStream stream = File.OpenRead(path))
                stream.ReadExactly(header);
            return Create(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
        }
    }

    public partial class Debris { }
}

namespace StardewValley.GameData.BigCraftables
{
    public partial class BigCraftableData
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public int Price { get; set; }
        public string? Texture { get; set; }
        public int SpriteIndex { get; set; }
    }
}

namespace StardewValley.GameData.Objects
{
    public partial class ObjectData
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Type { get; set; } = "Basic";
        public int Category { get; set; }
        public int Price { get; set; }
    }
}
