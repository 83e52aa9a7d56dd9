// Stand-in for the game's locations: a map plus the objects, terrain, buildings and characters on it, with tile queries.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.Mods;
using StardewValley.Network;
using StardewValley.TerrainFeatures;
using xTile;

namespace StardewValley
{
    [Flags]
    public enum CollisionMask { None = 0, Buildings = 1, Characters = 2, Farmers = 4, Flooring = 8, Furniture = 16, Objects = 32, TerrainFeatures = 64, LocationSpecific = 128, All = 255 }

    public partial class GameLocation
    {
        public readonly NetString name = new();
        public readonly NetString uniqueName = new();
        public readonly NetBool isOutdoors = new();
        public readonly NetBool isFarm = new();
        public readonly NetBool isStructure = new();
        public readonly OverlaidDictionary objects;
        public readonly NetVector2Dictionary<TerrainFeature, NetRef<TerrainFeature>> terrainFeatures = new();
        public readonly NetCollection<Building> buildings = new();
        public readonly NetCollection<NPC> characters = new();
        public readonly FarmerCollection farmers;

        public GameLocation()
        {
            this.objects = new OverlaidDictionary(this);
            this.farmers = new FarmerCollection(this);
        }

        public GameLocation(string mapPath, string name) : this()
        {
            this.mapPath.Value = mapPath;
            this.name.Value = name;
        }

        public readonly NetString mapPath = new();
        public ModDataDictionary modData { get; } = new();
        public string Name => this.name.Value;
        public string NameOrUniqueName => this.uniqueName.Value ?? this.name.Value;
        public bool IsOutdoors { get => this.isOutdoors.Value; set => this.isOutdoors.Value = value; }
        public bool IsFarm { get => this.isFarm.Value; set => this.isFarm.Value = value; }
        public Map map { get => this.Map; set => this.Map = value; }
        public Map Map
        {
            get => this.loadedMap ??= this.LoadWarps(this.LoadMap());
            set => this.loadedMap = value;
        }

        private Map? loadedMap;

        protected virtual Map LoadMap() => StardewModdingAPI.Framework.ContentCore.Load<Map>(this.mapPath.Value ?? "Maps/" + this.Name);

        public override string ToString() => this.NameOrUniqueName;

        public bool isTileOnMap(Vector2 position) => this.isTileOnMap((int)position.X, (int)position.Y);
        public bool isTileOnMap(int x, int y) => this.Map.GetLayer("Back") is { } back && back.IsValidTileLocation(x, y);

        /// <summary>Whether a tile is free of walls (Buildings layer tiles without a Passable property).</summary>
        public virtual bool isTilePassable(Vector2 tileLocation)
        {
            int x = (int)tileLocation.X, y = (int)tileLocation.Y;
            if (!this.isTileOnMap(x, y) || this.Map.GetLayer("Back")!.Tiles[x, y] == null)
                return false;
            xTile.Tiles.Tile? wall = this.Map.GetLayer("Buildings")?.Tiles[x, y];
            return wall == null || wall.Properties.ContainsKey("Passable") || wall.TileIndexProperties.ContainsKey("Passable");
        }

        /// <summary>
        /// The itemIsPassable argument is ignored in this stub, unlike the game, which uses it for
        /// items that can be walked over.
        /// </summary>
        public bool isTilePlaceable(Vector2 v, bool itemIsPassable = false) => this.isTileOnMap(v) && this.isTilePassable(v) && !this.isWaterTile((int)v.X, (int)v.Y) && this.doesTileHaveProperty((int)v.X, (int)v.Y, "NoFurniture", "Back") == null;

        /// <summary>Whether anything in the mask stands on the tile.</summary>
        public virtual bool IsTileOccupiedBy(Vector2 tile, CollisionMask collisionMask = CollisionMask.All, CollisionMask ignorePassables = CollisionMask.None, bool useFarmerTile = false)
        {
            // Only objects, terrain features, buildings, characters and farmers are checked in
            // this stub. The Flooring, Furniture and LocationSpecific flags and the
            // ignorePassables and useFarmerTile arguments have no effect, unlike the game, which
            // also checks furniture and can skip passable things.
            var area = new Rectangle((int)tile.X * 64, (int)tile.Y * 64, 64, 64);
            if (collisionMask.HasFlag(CollisionMask.Objects) && this.objects.ContainsKey(tile))
                return true;
            if (collisionMask.HasFlag(CollisionMask.TerrainFeatures) && this.terrainFeatures.TryGetValue(tile, out TerrainFeature feature) && !feature.isPassable())
                return true;
            if (collisionMask.HasFlag(CollisionMask.Buildings) && this.buildings.Any(b => b.occupiesTile(tile)))
                return true;
            if (collisionMask.HasFlag(CollisionMask.Characters) && this.characters.Any(c => c.Tile == tile))
                return true;
            if (collisionMask.HasFlag(CollisionMask.Farmers) && this.farmers.Any(f => f.Tile == tile))
                return true;
            return false;
        }

        public string? doesTileHaveProperty(int xTile, int yTile, string propertyName, string layerName, bool ignoreTileSheetProperties = false)
        {
            xTile.Tiles.Tile? tile = this.Map.GetLayer(layerName)?.Tiles[xTile, yTile];
            if (tile == null)
                return null;
            if (tile.Properties.TryGetValue(propertyName, out var value))
                return value.ToString();
            return !ignoreTileSheetProperties && tile.TileIndexProperties.TryGetValue(propertyName, out value) ? value.ToString() : null;
        }

        /// <summary>
        /// The tilesheet argument is ignored here, while the game gives -1 when the tile comes from
        /// another tilesheet.
        /// </summary>
        public int getTileIndexAt(int x, int y, string layer, string? tilesheet = null) => this.Map.GetLayer(layer)?.Tiles[x, y]?.TileIndex ?? -1;

        /// <summary>
        /// ignorePassables is ignored in this stub, unlike the game, where it skips passable
        /// objects.
        /// </summary>
        public Object? getObjectAtTile(int x, int y, bool ignorePassables = false) => this.objects.TryGetValue(new Vector2(x, y), out Object obj) ? obj : null;

        public Building? getBuildingAt(Vector2 tile) => this.buildings.FirstOrDefault(b => b.occupiesTile(tile));

        public Building? getBuildingByName(string id) => this.buildings.FirstOrDefault(b => b.id.Value.ToString() == id);

        public GameLocation? GetParentLocation() => Game1.locations.SelectMany(l => l.buildings).FirstOrDefault(b => b.indoors.Value == this)?.parentLocationName.Value is { } parent ? Game1.getLocationFromName(parent) : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DayUpdate(int dayOfMonth)
        {
            // Only buildings, characters, terrain features and animals get the new day here, while
            // the game's DayUpdate also updates placed objects.
            foreach (Building building in this.buildings.ToList())
                building.dayUpdate(dayOfMonth);
            foreach (NPC character in this.characters.ToList())
                character.dayUpdate(dayOfMonth);
            foreach (TerrainFeatures.TerrainFeature feature in this.terrainFeatures.Values.ToList())
                feature.dayUpdate();
            foreach (FarmAnimal animal in this.animals.Values.ToList())
                animal.dayUpdate(this);
        }
    }

    /// <summary>The location's objects by tile; adding one sets its tile and location and raises ObjectListChanged.</summary>
    public partial class OverlaidDictionary : NetVector2Dictionary<Object, NetRef<Object>>
    {
        private readonly GameLocation location;

        public OverlaidDictionary(GameLocation location) => this.location = location;

        public override void Add(Vector2 key, Object value)
        {
            base.Add(key, value);
            value.TileLocation = key;
            value.Location = this.location;
            StardewModdingAPI.Framework.GameEvents.ObjectsChanged(this.location, new[] { new KeyValuePair<Vector2, Object>(key, value) }, Array.Empty<KeyValuePair<Vector2, Object>>());
        }

        public override bool Remove(Vector2 key)
        {
            if (!this.TryGetValue(key, out Object value) || !base.Remove(key))
                return false;
            StardewModdingAPI.Framework.GameEvents.ObjectsChanged(this.location, Array.Empty<KeyValuePair<Vector2, Object>>(), new[] { new KeyValuePair<Vector2, Object>(key, value) });
            return true;
        }
    }

    public partial class FarmerCollection(GameLocation location) : IEnumerable<Farmer>
    {
        public int Count => this.ToList().Count;
        public IEnumerator<Farmer> GetEnumerator() => Game1.getOnlineFarmers().Where(f => f.currentLocation == location).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
