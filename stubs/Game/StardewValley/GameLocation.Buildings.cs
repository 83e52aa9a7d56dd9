// Stand-in for the game's locations: farm animals, building sites, placing and moving buildings, and Robin's house upgrade.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.Network;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public partial class GameLocation
    {
        public bool isPath(Vector2 tileLocation) => this.terrainFeatures.TryGetValue(tileLocation, out TerrainFeature feature) && feature.isPassable();
        /// <summary>
        /// The onlyNeedsToBePassable argument is ignored here; in the game it lets a passable tile
        /// count as buildable.
        /// </summary>
        public bool isBuildable(Vector2 tileLocation, bool onlyNeedsToBePassable = false) => this.isTilePlaceable(tileLocation) && !this.IsTileOccupiedBy(tileLocation, CollisionMask.Buildings | CollisionMask.Objects | CollisionMask.TerrainFeatures);

        /// <summary>Places an existing building (one being moved) at a tile, if its footprint is clear of other buildings, objects and animals.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool buildStructure(Building building, Vector2 tileLocation, Farmer who, bool skipSafetyChecks = false)
        {
            if (!skipSafetyChecks && !this.IsBuildingSiteClear(building, tileLocation, building.tilesWide.Value, building.tilesHigh.Value, building.GetAdditionalPlacementTiles()))
                return false;
            building.tileX.Value = (int)tileLocation.X;
            building.tileY.Value = (int)tileLocation.Y;
            building.parentLocationName.Value = this.NameOrUniqueName;
            if (!this.buildings.Contains(building))
                this.buildings.Add(building);
            return true;
        }

        /// <summary>Starts a new building of a type at a tile, if its footprint is clear.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool buildStructure(string typeId, BuildingData data, Vector2 tileLocation, Farmer who, out Building constructed, bool magicalConstruction = false, bool skipSafetyChecks = false)
        {
            constructed = null!;
            if (!skipSafetyChecks && !this.IsBuildingSiteClear(null, tileLocation, data.Size.X, data.Size.Y, data.AdditionalPlacementTiles))
                return false;
            constructed = Building.CreateInstanceFromId(typeId, tileLocation);
            constructed.owner.Value = who.UniqueMultiplayerID;
            constructed.LoadFromBuildingData(data, forConstruction: !magicalConstruction);
            return this.buildStructure(constructed, tileLocation, who, skipSafetyChecks: true);
        }

        private bool IsBuildingSiteClear(Building? self, Vector2 origin, int width, int height, IEnumerable<BuildingPlacementTile>? additionalTiles)
        {
            var tiles = Enumerable.Range(0, width).SelectMany(x => Enumerable.Range(0, height).Select(y => origin + new Vector2(x, y)))
                .Concat((additionalTiles ?? Enumerable.Empty<BuildingPlacementTile>()).SelectMany(t => Enumerable.Range(t.TileArea.X, t.TileArea.Width).SelectMany(x => Enumerable.Range(t.TileArea.Y, t.TileArea.Height).Select(y => origin + new Vector2(x, y)))));
            return tiles.All(tile => this.isTilePlaceable(tile) && !this.IsTileOccupiedBy(tile, CollisionMask.Objects | CollisionMask.TerrainFeatures)
                && !this.buildings.Any(b => b != self && b.occupiesTile(tile)) && !this.animals.Values.Any(a => a.Tile == tile));
        }

        /// <summary>Robin's house upgrade: the next level's money and materials are checked, then paid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void houseUpgradeAccept()
        {
            Farmer who = Game1.player;
            // Only levels 0 and 1 are handled here, so at level 2 or above nothing is charged and
            // no dialogue shows; the game also offers a further upgrade from level 2.
            switch (who.HouseUpgradeLevel)
            {
                case 0:
                    if (who.Money >= 10000 && who.Items.ContainsId("(O)388", 450))
                    {
                        who.daysUntilHouseUpgrade.Value = 3;
                        who.Money -= 10000;
                        who.Items.ReduceId("(O)388", 450);
                        // The game takes this text from its localized strings; here it is fixed
                        // English.
                        Game1.drawObjectDialogue("Robin: Okay, I'll start on your house upgrade tomorrow. It'll be ready in 3 days.");
                    }
                    else
                        Game1.drawObjectDialogue(who.Money < 10000 ? "Robin: You don't have enough money." : "Robin: You don't have enough wood (450).");
                    break;
                case 1:
                    if (who.Money >= 65000 && who.Items.ContainsId("(O)709", 100))
                    {
                        who.daysUntilHouseUpgrade.Value = 3;
                        who.Money -= 65000;
                        who.Items.ReduceId("(O)709", 100);
                        Game1.drawObjectDialogue("Robin: Okay, I'll start on your house upgrade tomorrow. It'll be ready in 3 days.");
                    }
                    else
                        Game1.drawObjectDialogue(who.Money < 65000 ? "Robin: You don't have enough money." : "Robin: You don't have enough hardwood (100).");
                    break;
            }
        }
    }
}
