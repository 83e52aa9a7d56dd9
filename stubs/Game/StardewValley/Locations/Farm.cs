// Stand-in for the game's farm and farmhouse locations.
using Microsoft.Xna.Framework;
using StardewValley.Locations;

namespace StardewValley
{
    public partial class Farm : GameLocation
    {
        public Farm() { }

        public Farm(string mapPath, string name) : base(mapPath, name)
        {
            this.IsFarm = true;
            this.IsOutdoors = true;
        }

        /// <summary>The tile in front of the main farmhouse door, from the map's FarmHouseEntry property.</summary>
        public Point GetMainFarmHouseEntry() => this.ReadPointProperty("FarmHouseEntry", new Point(64, 15));

        /// <summary>Where the starter pet bowl stands, from the map's PetBowlLocation property.</summary>
        public Vector2 GetStarterPetBowlLocation() => this.ReadPointProperty("PetBowlLocation", new Point(53, 7)).ToVector2();

        private Point ReadPointProperty(string name, Point fallback)
        {
            string[] parts = this.Map.Properties.TryGetValue(name, out var value) ? value.ToString().Split(' ') : Array.Empty<string>();
            return parts.Length == 2 ? new Point(int.Parse(parts[0]), int.Parse(parts[1])) : fallback;
        }
    }
}

namespace StardewValley.Locations
{
    public partial class FarmHouse : GameLocation
    {
        public FarmHouse() { }

        public FarmHouse(string mapPath, string name) : base(mapPath, name) => this.furniture.Add(new Objects.BedFurniture { ItemId = "2048", Name = "Bed", TileLocation = new Vector2(9, 8) });

        public virtual Farmer? owner => Game1.getAllFarmers().FirstOrDefault(f => f.homeLocation.Value == this.NameOrUniqueName);

        /// <summary>A random tile inside the house that is passable and free.</summary>
        public Vector2 getRandomOpenPointInHouse(Random r, int buffer = 0, int tries = 30)
        {
            var back = this.Map.GetLayer("Back")!;
            for (int i = 0; i < tries; i++)
            {
                var tile = new Vector2(r.Next(buffer, back.LayerWidth - buffer), r.Next(buffer, back.LayerHeight - buffer));
                if (this.isTilePassable(tile) && !this.IsTileOccupiedBy(tile))
                    return tile;
            }
            return Vector2.Zero;
        }
    }
}
