// Stand-in for the game's terrain features: soil, crops, grass, trees, floors and large features, as plain state.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.GameData.Crops;
using StardewValley.GameData.FruitTrees;
using StardewValley.GameData.WildTrees;

namespace StardewValley.TerrainFeatures
{
    public partial class HoeDirt
    {
        public const int dry = 0;
        public const int watered = 1;

        public readonly NetInt state = new();
        public readonly NetString fertilizer = new();
        public readonly NetRef<Crop> netCrop = new();

        public HoeDirt() { }

        public HoeDirt(int startingState, GameLocation location)
        {
            this.state.Value = startingState;
            this.Location = location;
        }

        public Crop? crop { get => this.netCrop.Value; set => this.netCrop.Value = value!; }

        /// <summary>
        /// Always passable here; in the game a trellis crop blocks farmers.
        /// </summary>
        public override bool isPassable(Character? c = null) => true;
        public int GetFertilizerQualityBoostLevel() => this.fertilizer.Value switch { "(O)368" => 1, "(O)369" => 2, "(O)919" => 3, _ => 0 };
        /// <summary>
        /// showAnimation is ignored and the crop is just cleared; the game also plays an animation
        /// when asked.
        /// </summary>
        public void destroyCrop(bool showAnimation) => this.crop = null;

        /// <summary>Plants a seed whose crop data exists; a fertilizer goes into the soil instead.</summary>
        public bool plant(string itemId, Farmer who, bool isFertilizer)
        {
            // A fertilizer here always goes in, replacing any already in the soil; the game
            // refuses a second fertilizer on the same tile.
            if (isFertilizer)
            {
                this.fertilizer.Value = itemId;
                return true;
            }
            // Only a planted tile or a seed without crop data stops planting here; the game also
            // checks the season and the location.
            if (this.crop != null || !Crop.TryGetData(itemId, out _))
                return false;
            this.crop = new Crop(itemId, (int)this.Tile.X, (int)this.Tile.Y, this.Location);
            return true;
        }
    }

    public partial class Grass
    {
        public const byte springGrass = 1;
        public const byte blueGrass = 7;

        public readonly NetByte grassType = new();
        public readonly NetInt numberOfWeeds = new();

        public Grass() { }

        public Grass(int which, int numberOfWeeds)
        {
            this.grassType.Value = (byte)which;
            this.numberOfWeeds.Value = numberOfWeeds;
        }

        public override bool isPassable(Character? c = null) => true;
    }

    public partial class Tree : TerrainFeature
    {
        public readonly NetString treeType = new();
        public readonly NetInt growthStage = new();
        public readonly NetBool hasMoss = new();

        public Tree() { }

        /// <summary>
        /// isGreenRainTemporaryTree is ignored here; the game stores it on the tree.
        /// </summary>
        public Tree(string id, int growthStage, bool isGreenRainTemporaryTree = false)
        {
            this.treeType.Value = id;
            this.growthStage.Value = growthStage;
        }

        public WildTreeData? GetData() => Game1.content.Load<Dictionary<string, WildTreeData>>("Data/WildTrees").GetValueOrDefault(this.treeType.Value);
        public static Item CreateMossItem() => ItemRegistry.Create("(O)Moss");
        /// <summary>
        /// Does nothing here; the game sets the tapper's output to the tree's product.
        /// </summary>
        public void UpdateTapperProduct(Object tapper, Object? previousOutput = null, bool onlyPerformRemovals = false) { }
    }

    public partial class FruitTree : TerrainFeature
    {
        public readonly NetString treeId = new();
        public readonly NetInt growthStage = new();
        public readonly NetCollection<Item> fruit = new();

        public FruitTree() { }

        public FruitTree(string id, int growthStage = 0)
        {
            this.treeId.Value = id;
            this.growthStage.Value = growthStage;
        }

        public static bool TryGetData(string id, out FruitTreeData data)
            => (data = Game1.content.Load<Dictionary<string, FruitTreeData>>("Data/FruitTrees").GetValueOrDefault(id)!) != null;

        /// <summary>Whether another tree, object or building stands on a tile next to the given one.</summary>
        public static bool IsGrowthBlocked(Vector2 tile, GameLocation environment)
        {
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    if ((x != 0 || y != 0) && environment.IsTileOccupiedBy(tile + new Vector2(x, y), CollisionMask.Buildings | CollisionMask.Objects | CollisionMask.TerrainFeatures))
                        return true;
            return false;
        }
    }

    public partial class Flooring : TerrainFeature
    {
        public readonly NetString whichFloor = new();

        public Flooring() { }

        public Flooring(string which) => this.whichFloor.Value = which;

        public override bool isPassable(Character? c = null) => true;
    }

    public abstract partial class LargeTerrainFeature : TerrainFeature { }

    public partial class ResourceClump : TerrainFeature { }
}

namespace StardewValley
{
    public partial class Crop
    {
        public readonly NetString netSeedIndex = new();
        public readonly NetInt currentPhase = new();
        public readonly NetInt dayOfCurrentPhase = new();
        public readonly NetBool dead = new();
        public readonly NetBool fullyGrown = new();
        public readonly NetCollection<int> phaseDays = new();

        public Crop() { }

        public Crop(string seedId, int tileX, int tileY, GameLocation location)
        {
            this.netSeedIndex.Value = seedId;
            if (TryGetData(seedId, out CropData? data))
                this.phaseDays.Set(data.DaysInPhase.Append(99999));
        }

        public static bool TryGetData(string seedId, out CropData data)
            => (data = Game1.content.Load<Dictionary<string, CropData>>("Data/Crops").GetValueOrDefault(seedId)!) != null;

        public CropData? GetData() => TryGetData(this.netSeedIndex.Value, out CropData data) ? data : null;
        public bool RegrowsAfterHarvest() => this.GetData()?.RegrowDays > 0;

        public void growCompletely()
        {
            this.currentPhase.Value = Math.Max(0, this.phaseDays.Count - 1);
            this.dayOfCurrentPhase.Value = 0;
            if (this.RegrowsAfterHarvest())
                this.fullyGrown.Value = true;
        }
    }
}

namespace StardewValley.TerrainFeatures
{
    public partial class FruitTree
    {
        public readonly NetBool greenHouseTileTree = new();

        public bool GreenHouseTileTree { get => this.greenHouseTileTree.Value; set => this.greenHouseTileTree.Value = value; }
    }

    public partial class Tree
    {
        public static Dictionary<string, List<string>> GetWildTreeSeedLookup()
            => Game1.content.Load<Dictionary<string, WildTreeData>>("Data/WildTrees").Where(p => p.Value.SeedItemId != null)
                .GroupBy(p => ItemRegistry.Create(p.Value.SeedItemId!).QualifiedItemId).ToDictionary(g => g.Key, g => g.Select(p => p.Key).ToList());
    }
}
