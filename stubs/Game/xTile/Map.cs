// Stand-in for xTile, the game's map library: maps, layers, tiles and properties, with a reader for TMX files.
using System.Xml.Linq;
using xTile.Dimensions;
using xTile.Layers;
using xTile.ObjectModel;
using xTile.Tiles;

namespace xTile.Dimensions
{
    public partial struct Location(int x, int y)
    {
        public int X = x;
        public int Y = y;
        public override string ToString() => $"{{X:{this.X} Y:{this.Y}}}";
    }

    public partial struct Size(int width, int height)
    {
        public int Width = width;
        public int Height = height;
    }

    public partial struct Rectangle(int x, int y, int width, int height)
    {
        public int X = x;
        public int Y = y;
        public int Width = width;
        public int Height = height;
    }
}

namespace xTile.ObjectModel
{
    public partial class PropertyValue(object value)
    {
        private readonly object value = value;
        public static implicit operator PropertyValue(string value) => new(value);
        public static implicit operator PropertyValue(int value) => new(value);
        public static implicit operator PropertyValue(bool value) => new(value);
        public static implicit operator string(PropertyValue value) => value.ToString();
        public override string ToString() => this.value?.ToString() ?? "";
    }

    public partial interface IPropertyCollection : IDictionary<string, PropertyValue> { }

    public partial class PropertyCollection : Dictionary<string, PropertyValue>, IPropertyCollection
    {
        public PropertyCollection() { }
        public PropertyCollection(IDictionary<string, PropertyValue> values) : base(values) { }
    }

    public abstract partial class Component
    {
        public string Id { get; set; } = "";
        public IPropertyCollection Properties { get; } = new PropertyCollection();
    }
}

namespace xTile.Tiles
{
    public partial class TileSheet : Component
    {
        public TileSheet(string id, Map map, string imageSource, Size sheetSize, Size tileSize)
        {
            this.Id = id;
            this.Map = map;
            this.ImageSource = imageSource;
            this.SheetSize = sheetSize;
            this.TileSize = tileSize;
        }

        public Map Map { get; }
        public string ImageSource { get; set; }
        public Size SheetSize { get; set; }
        public Size TileSize { get; set; }
        public int TileCount => this.SheetSize.Width * this.SheetSize.Height;
        public Dictionary<int, IPropertyCollection> TileIndexProperties { get; } = new();
    }

    public enum BlendMode { Alpha, Additive }

    public abstract partial class Tile : Component
    {
        protected Tile(Layer layer, TileSheet tileSheet)
        {
            this.Layer = layer;
            this.TileSheet = tileSheet;
        }

        public Layer Layer { get; }
        public TileSheet TileSheet { get; set; }
        public abstract int TileIndex { get; set; }
        public BlendMode BlendMode { get; set; }
        public IPropertyCollection TileIndexProperties => this.TileSheet.TileIndexProperties.TryGetValue(this.TileIndex, out var p) ? p : new PropertyCollection();
    }

    public partial class StaticTile : Tile
    {
        public StaticTile(Layer layer, TileSheet tileSheet, BlendMode blendMode, int tileIndex) : base(layer, tileSheet) { this.TileIndex = tileIndex; this.BlendMode = blendMode; }
        public override int TileIndex { get; set; }
    }
}

namespace xTile.Layers
{
    public partial class TileArray
    {
        private readonly Tile?[,] tiles;
        public TileArray(int width, int height) => this.tiles = new Tile?[width, height];
        public Tile? this[int x, int y]
        {
            get => x >= 0 && y >= 0 && x < this.tiles.GetLength(0) && y < this.tiles.GetLength(1) ? this.tiles[x, y] : null;
            set { if (x >= 0 && y >= 0 && x < this.tiles.GetLength(0) && y < this.tiles.GetLength(1)) this.tiles[x, y] = value; }
        }
        public Tile? this[Location location] { get => this[location.X, location.Y]; set => this[location.X, location.Y] = value; }
    }

    public partial class Layer : Component
    {
        public Layer(string id, Map map, Size layerSize, Size tileSize)
        {
            this.Id = id;
            this.Map = map;
            this.LayerSize = layerSize;
            this.TileSize = tileSize;
            this.Tiles = new TileArray(layerSize.Width, layerSize.Height);
        }

        public Map Map { get; }
        public Size LayerSize { get; private set; }
        public Size TileSize { get; }
        public int LayerWidth => this.LayerSize.Width;
        public int LayerHeight => this.LayerSize.Height;
        public Size DisplaySize => new(this.LayerWidth * 64, this.LayerHeight * 64);
        public TileArray Tiles { get; private set; }
        public bool IsValidTileLocation(Location location) => location.X >= 0 && location.Y >= 0 && location.X < this.LayerWidth && location.Y < this.LayerHeight;
        public bool IsValidTileLocation(int x, int y) => this.IsValidTileLocation(new Location(x, y));

        internal void Resize(int width, int height)
        {
            var tiles = new TileArray(width, height);
            for (int x = 0; x < Math.Min(width, this.LayerWidth); x++)
                for (int y = 0; y < Math.Min(height, this.LayerHeight); y++)
                    tiles[x, y] = this.Tiles[x, y];
            this.Tiles = tiles;
            this.LayerSize = new Size(width, height);
        }
    }
}

namespace xTile
{
    public partial class Map : Component
    {
        private readonly List<Layer> layers = new();
        private readonly List<TileSheet> tileSheets = new();

        public Map() { }
        public Map(string id) => this.Id = id;

        public string? assetPath { get; set; }
        public IReadOnlyList<Layer> Layers => this.layers;
        public IReadOnlyList<TileSheet> TileSheets => this.tileSheets;
        public int DisplayWidth => this.layers.Count == 0 ? 0 : this.layers.Max(l => l.LayerWidth) * 64;
        public int DisplayHeight => this.layers.Count == 0 ? 0 : this.layers.Max(l => l.LayerHeight) * 64;

        public Layer? GetLayer(string layerId) => this.layers.FirstOrDefault(l => l.Id == layerId);
        public TileSheet? GetTileSheet(string tileSheetId) => this.tileSheets.FirstOrDefault(t => t.Id == tileSheetId);
        public void AddLayer(Layer layer) => this.layers.Add(layer);
        public void RemoveLayer(Layer layer) => this.layers.Remove(layer);
        public void AddTileSheet(TileSheet tileSheet) => this.tileSheets.Add(tileSheet);
        public void RemoveTileSheet(TileSheet tileSheet) => this.tileSheets.Remove(tileSheet);
        /// <summary>
        /// Does nothing here; xTile loads each tile sheet's texture through the display device.
        /// </summary>
        public void LoadTileSheets(object device) { }

        /// <summary>Copies a source area's layers, tiles and properties onto this map, as SMAPI's map patching does.</summary>
        public void Patch(Map source, Microsoft.Xna.Framework.Rectangle sourceArea, Microsoft.Xna.Framework.Rectangle? targetArea, bool replace)
        {
            var target = targetArea ?? new Microsoft.Xna.Framework.Rectangle(0, 0, sourceArea.Width, sourceArea.Height);
            this.Extend(target.Right, target.Bottom);
            foreach (TileSheet sheet in source.TileSheets)
                if (this.GetTileSheet(sheet.Id) == null)
                    this.AddTileSheet(sheet);
            foreach (var pair in source.Properties)
                this.Properties[pair.Key] = pair.Value;
            foreach (Layer sourceLayer in source.Layers)
            {
                Layer layer = this.GetLayer(sourceLayer.Id) ?? this.AddNewLayer(sourceLayer.Id);
                for (int x = 0; x < sourceArea.Width; x++)
                {
                    for (int y = 0; y < sourceArea.Height; y++)
                    {
                        Tile? tile = sourceLayer.Tiles[sourceArea.X + x, sourceArea.Y + y];
                        if (tile == null && !replace)
                            continue;
                        // Every copy is a static tile with alpha blending, so an animated source
                        // tile loses its frames, unlike SMAPI's map patching, which copies
                        // animated tiles.
                        Tile? copy = tile == null ? null : new StaticTile(layer, this.GetTileSheet(tile.TileSheet.Id)!, BlendMode.Alpha, tile.TileIndex);
                        if (tile != null)
                            foreach (var pair in tile.Properties)
                                copy!.Properties[pair.Key] = pair.Value;
                        layer.Tiles[target.X + x, target.Y + y] = copy;
                    }
                }
            }
        }

        public bool Extend(int minWidth, int minHeight)
        {
            bool changed = false;
            foreach (Layer layer in this.layers)
            {
                if (layer.LayerWidth < minWidth || layer.LayerHeight < minHeight)
                {
                    layer.Resize(Math.Max(minWidth, layer.LayerWidth), Math.Max(minHeight, layer.LayerHeight));
                    changed = true;
                }
            }
            return changed;
        }

        private Layer AddNewLayer(string id)
        {
            var size = this.layers.Count > 0 ? this.layers[0].LayerSize : new Size(1, 1);
            var layer = new Layer(id, this, size, new Size(16, 16));
            this.AddLayer(layer);
            return layer;
        }

        /// <summary>A blank map of the given size and layers, for locations whose art isn't needed.</summary>
        public static Map CreateBlank(string id, int width, int height, params string[] layerIds)
        {
            var map = new Map(id);
            var sheet = new TileSheet("untitled tile sheet", map, "Maps/spring_outdoorsTileSheet", new Size(16, 16), new Size(16, 16));
            map.AddTileSheet(sheet);
            foreach (string layerId in layerIds.Length > 0 ? layerIds : new[] { "Back", "Buildings", "Front", "AlwaysFront", "Paths" })
                map.AddLayer(new Layer(layerId, map, new Size(width, height), new Size(16, 16)));
            Layer back = map.GetLayer("Back")!;
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    back.Tiles[x, y] = new StaticTile(back, sheet, BlendMode.Alpha, 0);
            return map;
        }

        /// <summary>Reads a TMX file: properties, tilesets, CSV layers and tile properties from object groups named after layers.</summary>
        public static Map LoadTmx(string path)
        {
            XElement root = XDocument.Load(path).Root!;
            var map = new Map(Path.GetFileNameWithoutExtension(path));
            ReadProperties(root, map.Properties);
            var sheets = new List<(int FirstGid, TileSheet Sheet)>();
            foreach (XElement set in root.Elements("tileset"))
            {
                int columns = (int?)set.Attribute("columns") ?? 1;
                int count = (int?)set.Attribute("tilecount") ?? columns;
                // Tile size is always 16×16 here, whatever the TMX file's tilewidth and tileheight
                // say.
                var sheet = new TileSheet((string?)set.Attribute("name") ?? "", map, (string?)set.Element("image")?.Attribute("source") ?? "", new Size(columns, Math.Max(1, count / Math.Max(1, columns))), new Size(16, 16));
                foreach (XElement tile in set.Elements("tile"))
                {
                    var props = new PropertyCollection();
                    ReadProperties(tile, props);
                    sheet.TileIndexProperties[(int)tile.Attribute("id")!] = props;
                }
                map.AddTileSheet(sheet);
                sheets.Add(((int)set.Attribute("firstgid")!, sheet));
            }
            foreach (XElement element in root.Elements("layer"))
            {
                var layer = new Layer((string)element.Attribute("name")!, map, new Size((int)element.Attribute("width")!, (int)element.Attribute("height")!), new Size(16, 16));
                ReadProperties(element, layer.Properties);
                string[] cells = ((string?)element.Element("data") ?? "").Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < cells.Length; i++)
                {
                    int gid = int.Parse(cells[i]);
                    if (gid <= 0)
                        continue;
                    var (firstGid, sheet) = sheets.Last(s => s.FirstGid <= gid);
                    layer.Tiles[i % layer.LayerWidth, i / layer.LayerWidth] = new StaticTile(layer, sheet, BlendMode.Alpha, gid - firstGid);
                }
                map.AddLayer(layer);
            }
            foreach (XElement group in root.Elements("objectgroup"))
            {
                Layer? layer = map.GetLayer((string?)group.Attribute("name") ?? "");
                foreach (XElement obj in group.Elements("object"))
                {
                    Tile? tile = layer?.Tiles[(int)(double)obj.Attribute("x")! / 16, (int)(double)obj.Attribute("y")! / 16];
                    if (tile != null)
                        ReadProperties(obj, tile.Properties);
                }
            }
            return map;
        }

        private static void ReadProperties(XElement element, IPropertyCollection properties)
        {
            foreach (XElement property in element.Element("properties")?.Elements("property") ?? Enumerable.Empty<XElement>())
                properties[(string)property.Attribute("name")!] = (string?)property.Attribute("value") ?? property.Value;
        }
    }
}
