// Stand-in for the game's buildings: doors, occupants, data and construction state that HomesteadFarmhands uses.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.GameData.Buildings;

namespace StardewValley.Buildings
{
    public partial class Building
    {
        public readonly NetPoint humanDoor = new(new Point(-1, -1));
        public readonly NetBool animalDoorOpen = new();
        public readonly NetInt currentOccupants = new();

        /// <summary>Creates a building of a type from Data/Buildings, laid out from its data.</summary>
        public static Building CreateInstanceFromId(string typeId, Vector2 tile)
        {
            Building building = typeId switch
            {
                "Fish Pond" => new FishPond(),
                "Stable" => new Stable(),
                "Greenhouse" => new GreenhouseBuilding(),
                "Pet Bowl" => new PetBowl(),
                _ => new Building(),
            };
            building.buildingType.Value = typeId;
            building.tileX.Value = (int)tile.X;
            building.tileY.Value = (int)tile.Y;
            if (building.GetData() is { } data)
                building.LoadFromBuildingData(data);
            return building;
        }

        public BuildingData? GetData() => Game1.buildingData.GetValueOrDefault(this.buildingType.Value);
        public Point getPointForHumanDoor() => new(this.tileX.Value + this.humanDoor.X, this.tileY.Value + this.humanDoor.Y);
        public bool intersects(Rectangle boundingBox) => this.GetBoundingBox().Intersects(boundingBox);
        /// <summary>
        /// Empty here; the game reloads the building's texture.
        /// </summary>
        public void resetTexture() { }
        public void load()
        {
            if (this.indoors.Value == null && this.GetData() is { IndoorMap: not null } data)
                this.LoadFromBuildingData(data);
            this.UpdateIndoorParent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isUnderConstruction(bool ignoreArchitectural = true) => this.daysOfConstructionLeft.Value > 0 || (!ignoreArchitectural && this.daysUntilUpgrade.Value > 0);

        /// <summary>Takes size, door and interior from the building's data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void LoadFromBuildingData(BuildingData data, bool forUpgrade = false, bool forConstruction = false)
        {
            this.tilesWide.Value = data.Size.X;
            this.tilesHigh.Value = data.Size.Y;
            this.humanDoor.Value = data.HumanDoor;
            this.maxOccupants.Value = data.MaxOccupants;
            if (forConstruction)
                this.daysOfConstructionLeft.Value = data.BuildDays;
            // forUpgrade is ignored here, so an existing interior stays as it is, while the game
            // switches it to the upgraded type's map.
            if (data.IndoorMap != null && this.indoors.Value == null)
            {
                // Only three interior types are built here, and any other IndoorMapType becomes a
                // plain GameLocation, unlike the game, which builds the named type.
                GameLocation interior = data.IndoorMapType switch
                {
                    "StardewValley.AnimalHouse" => new AnimalHouse("Maps/" + data.IndoorMap, data.IndoorMap),
                    "StardewValley.SlimeHutch" => new SlimeHutch("Maps/" + data.IndoorMap, data.IndoorMap),
                    "StardewValley.Locations.Cabin" => new Locations.Cabin("Maps/" + data.IndoorMap, data.IndoorMap),
                    _ => new GameLocation("Maps/" + data.IndoorMap, data.IndoorMap),
                };
                interior.isStructure.Value = true;
                this.indoors.Value = interior;
                this.UpdateIndoorParent();
            }
        }
    }

    public partial class FishPond : Building { }

    public partial class GreenhouseBuilding : Building { }
}

namespace StardewValley.Buildings
{
    public partial class FishPond
    {
        public readonly NetString fishType = new();
        public readonly NetInt maxOccupants = new();
        public readonly NetRef<Item> neededItem = new();
        public readonly NetInt neededItemCount = new();
        public readonly NetRef<Item> output = new();
    }
}

namespace StardewValley
{
    public partial class AnimalHouse
    {

        public void adoptAnimal(FarmAnimal animal)
        {
            this.animals[animal.myID.Value] = animal;
            this.animalsThatLiveHere.Add(animal.myID.Value);
            animal.home = Game1.locations.SelectMany(l => l.buildings).FirstOrDefault(b => b.indoors.Value == this);
            animal.currentLocation = this;
        }
    }

    public partial class SlimeHutch
    {
        /// <summary>
        /// A plain array here, where the game's is a synced NetArray.
        /// </summary>
        public readonly bool[] waterSpots = new bool[4];
    }
}


