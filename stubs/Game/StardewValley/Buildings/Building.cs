// Stand-in for the game's buildings: tile area (queried by coordinates too), type, indoors and construction state.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Mods;

namespace StardewValley.Buildings
{
    public partial class Building
    {
        public readonly NetString buildingType = new();
        public readonly NetInt tileX = new();
        public readonly NetInt tileY = new();
        public readonly NetInt tilesWide = new(1);
        public readonly NetInt tilesHigh = new(1);
        public readonly NetRef<GameLocation> indoors = new();
        public readonly NetString parentLocationName = new();
        public readonly NetGuid id = new(Guid.NewGuid());
        public readonly NetInt daysOfConstructionLeft = new();
        public readonly NetInt daysUntilUpgrade = new();
        public readonly NetLong owner = new();

        public Building() { }

        public Building(string type, Vector2 tile)
        {
            this.buildingType.Value = type;
            this.tileX.Value = (int)tile.X;
            this.tileY.Value = (int)tile.Y;
        }

        public ModDataDictionary modData { get; } = new();

        public GameLocation? GetParentLocation() => Game1.getLocationFromName(this.parentLocationName.Value);
        public GameLocation? GetIndoors() => this.indoors.Value ?? Game1.getLocationFromName(this.nonInstancedIndoorsName.Value);
        public Rectangle GetBoundingBox() => new(this.tileX.Value * 64, this.tileY.Value * 64, this.tilesWide.Value * 64, this.tilesHigh.Value * 64);
        public bool occupiesTile(Vector2 tile) => tile.X >= this.tileX.Value && tile.Y >= this.tileY.Value && tile.X < this.tileX.Value + this.tilesWide.Value && tile.Y < this.tileY.Value + this.tilesHigh.Value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void dayUpdate(int dayOfMonth) { if (!Utility.isFestivalDay(dayOfMonth, Game1.season)) this.AdvanceConstruction(); }

        /// <summary>
        /// applyTilePropertyRadius is ignored here, unlike the game, which widens the area by the
        /// building's tile property radius.
        /// </summary>
        public bool occupiesTile(int x, int y, bool applyTilePropertyRadius = false) => this.occupiesTile(new Microsoft.Xna.Framework.Vector2(x, y));

        /// <summary>
        /// Empty here; the game links the interior back to this building.
        /// </summary>
        public void UpdateIndoorParent() { }
    }

    /// <summary>A pet bowl: a two-by-two building that a pet belongs to, watered by rain.</summary>
    public partial class PetBowl : Building
    {
        public readonly NetGuid petId = new();
        public readonly NetBool watered = new();

        public PetBowl() { }

        public PetBowl(Vector2 tile) : base("Pet Bowl", tile)
        {
            this.tilesWide.Value = 2;
            this.tilesHigh.Value = 2;
        }

        public bool HasPet() => this.petId.Value != Guid.Empty;

        /// <summary>The tile beside the bowl where its pet waits: just below its bottom-left corner.</summary>
        public Point GetPetSpot() => new(this.tileX.Value, this.tileY.Value + this.tilesHigh.Value);

        public void AssignPet(Characters.Pet pet)
        {
            this.petId.Value = pet.petId.Value;
            pet.homeLocationName.Value = this.parentLocationName.Value;
        }
    }
}
