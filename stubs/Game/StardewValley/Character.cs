// Stand-in for the game's characters: position, tile, bounding box and location state for NPCs, pets and farmers.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Mods;

namespace StardewValley
{
    public partial class Character
    {
        public readonly NetString name = new();
        public readonly NetVector2 position = new();
        public readonly NetInt facingDirection = new(2);
        public readonly NetBool collidesWithOtherCharacters = new(true);
        public readonly NetLocationRef currentLocationRef = new();

        public bool farmerPassesThrough;
        public ModDataDictionary modData { get; } = new();
        public virtual string Name { get => this.name.Value; set => this.name.Value = value; }
        public virtual string displayName { get => this.Name; set => this.Name = value; }
        public Vector2 Position { get => this.position.Value; set => this.position.Value = value; }
        /// <summary>
        /// Taken from the top-left of Position here; the game takes the tile under the centre of
        /// the bounding box.
        /// </summary>
        public Vector2 Tile => new((int)(this.Position.X / 64), (int)(this.Position.Y / 64));
        public Point TilePoint => new((int)(this.Position.X / 64), (int)(this.Position.Y / 64));
        public int FacingDirection { get => this.facingDirection.Value; set => this.facingDirection.Value = value; }
        public GameLocation currentLocation { get => this.currentLocationRef.Value; set => this.currentLocationRef.Value = value; }
        public string? DisplayName => this.displayName;

        public void setTileLocation(Vector2 tileLocation) => this.Position = tileLocation * 64;
        public void faceDirection(int direction) => this.FacingDirection = direction;

        /// <summary>
        /// A full 64-pixel square at Position here; the game's box is smaller and offset from
        /// Position.
        /// </summary>
        public virtual Rectangle GetBoundingBox() => new((int)this.Position.X, (int)this.Position.Y, 64, 64);
    }

    public partial class NPC : Character
    {
        public NPC() { }
        /// <summary>
        /// sprite and defaultMap are ignored here, unlike the game, which stores them on the NPC.
        /// </summary>
        public NPC(AnimatedSprite? sprite, Vector2 position, string defaultMap, int facingDirection, string name, object? unused = null)
        {
            this.Position = position;
            this.FacingDirection = facingDirection;
            this.Name = name;
        }

        /// <summary>
        /// Horses count as villagers here, unlike the game, where Horse returns false.
        /// </summary>
        public bool IsVillager => this is not Characters.Pet;

        public virtual void dayUpdate(int dayOfMonth) { }
    }

    public partial class AnimatedSprite { }
}

namespace StardewValley.Characters
{
    public partial class Pet : NPC
    {
        public const string type_cat = "Cat";
        public const string type_dog = "Dog";

        public readonly NetString petType = new(type_cat);
        public readonly NetString whichBreed = new("0");
        public readonly NetGuid petId = new(Guid.NewGuid());
        public readonly NetString homeLocationName = new("Farm");

        public Pet() { }

        public Pet(int xTile, int yTile, string whichBreed, string petType)
        {
            this.Position = new Vector2(xTile, yTile) * 64;
            this.whichBreed.Value = whichBreed;
            this.petType.Value = petType;
        }

        public Buildings.PetBowl? GetPetBowl()
        {
            Buildings.PetBowl? found = null;
            Utility.ForEachBuilding(building =>
            {
                if (building is Buildings.PetBowl bowl && bowl.petId.Value == this.petId.Value)
                    found = bowl;
                return found == null;
            });
            return found;
        }

        /// <summary>Each morning a pet goes indoors on rainy days, else beside its bowl.</summary>
        public override void dayUpdate(int dayOfMonth)
        {
            if (Game1.isRaining)
                this.warpToFarmHouse(Game1.MasterPlayer);
            else if (this.GetPetBowl() is { } bowl)
                Game1.warpCharacter(this, bowl.GetParentLocation()!, bowl.GetPetSpot().ToVector2());
        }

        /// <summary>Sends the pet into the farmhouse, where pets spend rainy days.</summary>
        public void warpToFarmHouse(Farmer who)
        {
            Locations.FarmHouse home = Utility.getHomeOfFarmer(who);
            Vector2 tile = home.getRandomOpenPointInHouse(Game1.random);
            Game1.warpCharacter(this, home, tile);
        }
    }
}

namespace Netcode
{
    public partial class NetGuid : NetFieldBase<Guid, NetGuid> { public NetGuid() { } public NetGuid(Guid value) : base(value) { } }
}
