// Stand-in for the game's location save serializer: writes a location's net fields, objects, terrain, buildings (with their interiors), furniture,
// modData and a cabin's farmhand (by id) as XML, and reads them back.
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.Mods;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public partial class LocationSerializer
    {
        public void Serialize(TextWriter writer, object location) => Write(location, "Location").Save(writer);

        public object? Deserialize(XmlReader reader) => Read(XElement.Load(reader));

        private static bool Saved(Type type) => typeof(GameLocation).IsAssignableFrom(type) || typeof(Item).IsAssignableFrom(type) || typeof(TerrainFeature).IsAssignableFrom(type) || typeof(Building).IsAssignableFrom(type) || type == typeof(Crop) || type == typeof(Inventories.Inventory);

        /// <summary>
        /// Only public instance fields are written, in ordinal name order, and properties are
        /// skipped apart from modData. The game's saves go through XmlSerializer, which also writes
        /// public read-write properties.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields(Type type)
            => type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.Name, StringComparer.Ordinal);

        private static Type? GenericBase(Type? type, Type definition)
        {
            for (; type != null; type = type.BaseType)
                if (type.IsGenericType && type.GetGenericTypeDefinition() == definition)
                    return type;
            return null;
        }

        private static XElement Write(object value, string tag)
        {
            var element = new XElement(tag, new XAttribute("type", value.GetType().FullName!));
            foreach (FieldInfo field in Fields(value.GetType()))
            {
                object? fieldValue = field.GetValue(value);
                if (fieldValue == null)
                    continue;
                Type? netRef = GenericBase(field.FieldType, typeof(NetRef<>));
                Type? dict = GenericBase(field.FieldType, typeof(NetDictionary<,,,,>));
                Type? list = GenericBase(field.FieldType, typeof(NetCollection<>));
                if (fieldValue is Network.NetFarmerRef farmer)
                {
                    if (farmer.Value is { } who)
                        element.Add(new XElement("farmer", new XAttribute("n", field.Name), who.UniqueMultiplayerID));
                }
                else if (netRef != null && Saved(netRef.GetGenericArguments()[0]))
                {
                    if (netRef.GetProperty("Value")!.GetValue(fieldValue) is { } inner)
                        element.Add(new XElement("ref", new XAttribute("n", field.Name), Write(inner, "v")));
                }
                else if (dict != null && dict.GetGenericArguments()[0] == typeof(Vector2) && Saved(dict.GetGenericArguments()[1]))
                {
                    var entries = new XElement("dict", new XAttribute("n", field.Name));
                    foreach (dynamic pair in (System.Collections.IEnumerable)fieldValue)
                        entries.Add(new XElement("e", new XAttribute("k", Format((Vector2)pair.Key)), Write((object)pair.Value, "v")));
                    element.Add(entries);
                }
                else if (list != null && Saved(list.GetGenericArguments()[0]))
                    element.Add(new XElement("list", new XAttribute("n", field.Name), ((System.Collections.IEnumerable)fieldValue).Cast<object>().Select(v => Write(v, "v"))));
                else if (GenericBase(field.FieldType, typeof(NetFieldBase<,>)) is { } net && Format(net.GetProperty("Value")!.GetValue(fieldValue)) is { } text)
                    element.Add(new XElement("f", new XAttribute("n", field.Name), text));
                else if (!field.IsInitOnly && Format(fieldValue) is { } plain)
                    element.Add(new XElement("p", new XAttribute("n", field.Name), plain));
            }
            if (value is Inventories.Inventory inventory)
                element.Add(inventory.Where(item => item != null).Select(item => Write(item!, "item")));
            if (value.GetType().GetProperty("modData")?.GetValue(value) is ModDataDictionary modData)
                foreach (var pair in modData.Pairs)
                    element.Add(new XElement("m", new XAttribute("k", pair.Key), pair.Value));
            return element;
        }

        private static object Read(XElement element)
        {
            Type type = typeof(GameLocation).Assembly.GetType(element.Attribute("type")!.Value) ?? throw new InvalidDataException("unknown saved type " + element.Attribute("type")!.Value);
            object value = Activator.CreateInstance(type, nonPublic: true)!;
            foreach (XElement child in element.Elements())
            {
                if (child.Name == "item")
                {
                    ((Inventories.Inventory)value).Add((Item)Read(child));
                    continue;
                }
                if (child.Name == "m")
                {
                    ((ModDataDictionary)type.GetProperty("modData")!.GetValue(value)!)[child.Attribute("k")!.Value] = child.Value;
                    continue;
                }
                FieldInfo field = type.GetField(child.Attribute("n")!.Value) ?? throw new InvalidDataException("unknown saved field " + child.Attribute("n")!.Value);
                object? fieldValue = field.GetValue(value);
                switch (child.Name.LocalName)
                {
                    case "farmer":
                        ((Network.NetFarmerRef)fieldValue!).Value = Game1.GetPlayer(long.Parse(child.Value))!;
                        break;
                    case "ref":
                        fieldValue!.GetType().GetProperty("Value")!.SetValue(fieldValue, Read(child.Elements().First()));
                        break;
                    case "dict":
                        foreach (XElement entry in child.Elements())
                            fieldValue!.GetType().GetMethod("Add", new[] { typeof(Vector2), GenericBase(field.FieldType, typeof(NetDictionary<,,,,>))!.GetGenericArguments()[1] })!.Invoke(fieldValue, new[] { Parse(entry.Attribute("k")!.Value, typeof(Vector2)), Read(entry.Elements().First()) });
                        break;
                    case "list":
                        foreach (XElement item in child.Elements())
                            fieldValue!.GetType().GetMethod("Add", new[] { GenericBase(field.FieldType, typeof(NetCollection<>))!.GetGenericArguments()[0] })!.Invoke(fieldValue, new[] { Read(item) });
                        break;
                    case "f":
                        PropertyInfo property = fieldValue!.GetType().GetProperty("Value")!;
                        property.SetValue(fieldValue, Parse(child.Value, property.PropertyType));
                        break;
                    default:
                        field.SetValue(value, Parse(child.Value, field.FieldType));
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Only strings, Vector2, Point, Guid, enums and primitives get text. A field of any other
        /// type gives null, is left out of the save and reads back as its constructor left it.
        /// XmlSerializer would instead write a public struct such as Rectangle member by member.
        /// </summary>
        private static string? Format(object? value) => value switch
        {
            null => null,
            string text => text,
            Vector2 v => string.Create(CultureInfo.InvariantCulture, $"{v.X} {v.Y}"),
            Point p => $"{p.X} {p.Y}",
            Guid or Enum => value.ToString(),
            IConvertible convertible when value.GetType().IsPrimitive => convertible.ToString(CultureInfo.InvariantCulture),
            _ => null,
        };

        private static object? Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            string[] parts = text.Split(' ');
            if (type == typeof(Vector2))
                return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
            if (type == typeof(Point))
                return new Point(int.Parse(parts[0]), int.Parse(parts[1]));
            if (type == typeof(Guid))
                return Guid.Parse(text);
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
