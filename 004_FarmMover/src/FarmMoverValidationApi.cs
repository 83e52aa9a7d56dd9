/*
 * Moves every non-farmhouse building on a non-main Farm location to a new free tile, then checks
 * what survived the move. Setup snapshots each building's tile, interior, owner and a copy of its
 * modData, asks the mod to validate its move capability, relocates the buildings largest first,
 * and hands the mod each building's original tile so it can reconcile references. Verify compares
 * the live buildings against those snapshots, checks that farmhouses stayed put, that grower
 * perimeter points still land on building origins, and that builder records for the location are
 * unique and match construction days. Setup must run before Verify, because the farm, the snapshot
 * lists and the counters are shared state between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.TerrainFeatures;

namespace FarmMover
{
	public sealed class FarmMoverValidationApi
	{
		/// <summary>
		/// IsTransientFarmhandState strips this prefix before matching the sub-prefixes that mark
		/// transient state.
		/// </summary>
		private const string ModDataPrefix = "garnovex.HomesteadFarmhands/";
		/// <summary>
		/// Both grower keys are left out of the metadata comparison in Verify; the perimeter key is
		/// checked separately by matching its points against building origins.
		/// </summary>
		private const string GrowerPerimeterKey = "garnovex.HomesteadFarmhands/Zone/Grower";
		private const string GrowerTargetKey = "garnovex.HomesteadFarmhands/Target/Grower";
		/// <summary>
		/// The destination scan starts at this value on both axes, so no moved building gets an
		/// origin closer than 4 tiles to the top or left edge.
		/// </summary>
		private const int SearchStart = 4;
		/// <summary>
		/// Padding is added to both the candidate and each planned rectangle, so placed buildings
		/// end up at least two empty tiles apart.
		/// </summary>
		private const int PlannedPadding = 1;

		private readonly ModEntry mod;
		/// <summary>
		/// Holds only non-farmhouse buildings; these are the buildings that get moved and counted.
		/// </summary>
		private readonly List<BuildingSnapshot> buildings = [];
		private readonly List<BuildingSnapshot> protectedFarmhouses = [];
		private Farm? farm;
		/// <summary>
		/// Set by the mod before any move, and required for Verify to pass.
		/// </summary>
		private bool moveCapabilityValidated;
		/// <summary>
		/// Incremented once per relocated building; Verify requires it to equal the number of
		/// snapshots.
		/// </summary>
		private int movedCount;

		internal FarmMoverValidationApi(ModEntry mod)
		{
			this.mod = mod;
		}

		public IDictionary<string, string> Preflight(string suiteId)
		{
			bool ready = Context.IsWorldReady && Context.IsMainPlayer;
			return new Dictionary<string, string>
			{
				["State"] = ready ? "READY" : "FAILED",
				["Message"] = ready
					? "FarmMover validation will use the Homestead buildings created by its Farmhands dependency."
					: "FarmMover validation requires the host to load a disposable save.",
			};
		}

		public IDictionary<string, string> Setup(string suiteId)
		{
			// Setup works on the player's current location, which must be a Farm.
			farm = Game1.currentLocation as Farm
				?? throw new InvalidOperationException("FarmMover validation must start on a Homestead farm.");
			// The location named "Farm" is the main farm, so it is rejected before anything is
			// touched.
			if (farm.NameOrUniqueName == "Farm")
			{
				throw new InvalidOperationException("FarmMover validation refuses to move buildings on the main farm.");
			}
			// Everything is reset so that running Setup again does not pile new snapshots onto old
			// ones.
			buildings.Clear();
			protectedFarmhouses.Clear();
			movedCount = 0;
			moveCapabilityValidated = false;
			foreach (Building building in farm.buildings)
			{
				// The snapshot is taken before any move, and modData is copied into a new
				// dictionary, so later edits to the building cannot alter the baseline.
				BuildingSnapshot snapshot = new(
					building,
					building.tileX.Value,
					building.tileY.Value,
					building.GetIndoors(),
					building.owner.Value,
					building.modData.Pairs.ToDictionary(
						pair => pair.Key,
						pair => pair.Value,
						StringComparer.Ordinal));
				if (IsFarmhouse(building)) protectedFarmhouses.Add(snapshot);
				else buildings.Add(snapshot);
			}
			moveCapabilityValidated = mod.ValidateMoveCapability(farm);
			MoveEveryBuilding();
			// X and Y in each snapshot are the original tiles, so the mod receives every moved
			// building mapped to where it stood before.
			mod.ReconcileMovedBuildingReferences(farm, buildings.ToDictionary(
				snapshot => snapshot.Building,
				snapshot => new Point(snapshot.X, snapshot.Y)));
			return Status("READY");
		}

		public IDictionary<string, string> Update(string suiteId)
		{
			return Status("COMPLETE");
		}

		public IDictionary<string, string> Verify(string suiteId)
		{
			// Calling Verify without Setup reports FAILED without any counters.
			if (farm is null)
			{
				return new Dictionary<string, string>
				{
					["State"] = "FAILED",
					["Message"] = "FarmMover setup did not run.",
				};
			}
			// The local keeps a non-nullable reference that the lambdas below can capture.
			Farm target = farm;
			int buildingsRetained = buildings.Count(snapshot => target.buildings.Contains(snapshot.Building));
			int buildingsMoved = buildings.Count(snapshot => snapshot.Building.tileX.Value != snapshot.X || snapshot.Building.tileY.Value != snapshot.Y);
			// The interior must be the same object as before, not merely an equal one.
			int interiorsRetained = buildings.Count(snapshot => ReferenceEquals(snapshot.Indoors, snapshot.Building.GetIndoors()));
			int ownersRetained = buildings.Count(snapshot => snapshot.Owner == snapshot.Building.owner.Value);
			// The Count check makes a farm without any farmhouse fail, since All on an empty list
			// would return true.
			bool farmhousesProtected = protectedFarmhouses.Count > 0 && protectedFarmhouses.All(snapshot =>
				target.buildings.Contains(snapshot.Building) &&
				snapshot.Building.tileX.Value == snapshot.X &&
				snapshot.Building.tileY.Value == snapshot.Y &&
				ReferenceEquals(snapshot.Indoors, snapshot.Building.GetIndoors()) &&
				snapshot.Owner == snapshot.Building.owner.Value);
			// Every snapshot pair except the grower keys and transient keys must still exist with
			// the same value; keys added after the move are not checked.
			int metadataRetained = buildings.Count(snapshot =>
				snapshot.ModData
					.Where(pair =>
						pair.Key != GrowerPerimeterKey
						&& pair.Key != GrowerTargetKey
						&& !IsTransientFarmhandState(pair.Key))
					.All(pair => snapshot.Building.modData.TryGetValue(pair.Key, out string? value) && value == pair.Value));
			// Each parsed perimeter point must equal some building's origin tile; buildings
			// without the key pass automatically.
			bool growerAssignmentsValid = target.buildings.Where(building => building.modData.ContainsKey(GrowerPerimeterKey)).All(lodge =>
				ModEntry.ParsePoints(lodge.modData.GetValueOrDefault(GrowerPerimeterKey, null)).All(point =>
					target.buildings.Any(building =>
						building.tileX.Value == point.X
						&& building.tileY.Value == point.Y)));
			KeyValuePair<string, BuilderData>[] builderRecords = Game1.netWorldState.Value.Builders.Pairs
				.Where(pair => string.Equals(pair.Value.buildingLocation.Value, target.NameOrUniqueName, StringComparison.Ordinal))
				.ToArray();
			// A tile and type group fails if it holds more than one record, if its key repeats the
			// player scope, or if no building stands on that tile.
			bool builderRecordsHealthy = builderRecords
				.GroupBy(pair => (pair.Value.buildingTile.Value.X, pair.Value.buildingTile.Value.Y, pair.Value.buildingType.Value))
				.All(group =>
			{
				Building? building = target.getBuildingAt(new Vector2(group.Key.X, group.Key.Y));
				if (group.Count() != 1)
				{
					return false;
				}

				string builderKey = group.Single().Key;
				if (HasRepeatedPlayerScope(builderKey) || building is null)
				{
					return false;
				}

				// Example: with 0 construction days and 2 upgrade days the record must say 2.
				int daysLeft = Math.Max(building.daysOfConstructionLeft.Value, building.daysUntilUpgrade.Value);
				return daysLeft == group.Single().Value.daysUntilBuilt.Value;
			});
			// A farm whose only buildings are farmhouses fails here because the snapshot list is
			// empty.
			bool passed = moveCapabilityValidated
				&& buildings.Count > 0
				&& movedCount == buildings.Count
				&& buildingsRetained == buildings.Count
				&& buildingsMoved == buildings.Count
				&& interiorsRetained == buildings.Count
				&& ownersRetained == buildings.Count
				&& farmhousesProtected
				&& metadataRetained == buildings.Count
				&& growerAssignmentsValid
				&& builderRecordsHealthy;
			IDictionary<string, string> result = Status(passed ? "PASSED" : "FAILED");
			result["BuildingsRetained"] = buildingsRetained.ToString();
			result["BuildingsChangedTile"] = buildingsMoved.ToString();
			result["InteriorsRetained"] = interiorsRetained.ToString();
			result["OwnersRetained"] = ownersRetained.ToString();
			result["FarmhousesProtected"] = protectedFarmhouses.Count.ToString();
			// FarmhousesProtected reports the count, while this entry reports the pass result of
			// the farmhouse check.
			result["FarmhousesUnmoved"] = farmhousesProtected.ToString();
			result["MetadataRetained"] = metadataRetained.ToString();
			result["FarmhandsGrowerAssignmentsValid"] = growerAssignmentsValid.ToString();
			result["BuilderRecords"] = builderRecords.Length.ToString();
			result["BuilderRecordsHealthy"] = builderRecordsHealthy.ToString();
			return result;
		}

		/// <summary>
		/// Example: a key with parts "5" and "5" after the first underscore returns true, "5" and
		/// "6" returns false, and a null key or one with fewer than three parts returns false.
		/// </summary>
		private static bool HasRepeatedPlayerScope(string builderKey)
		{
			string[] parts = (builderKey ?? string.Empty).Split('_');
			return parts.Length >= 3
				&& long.TryParse(parts[1], out long first)
				&& long.TryParse(parts[2], out long second)
				&& first == second;
		}

		/// <summary>
		/// Example: the prefix followed by "Phase/x" is transient, but the prefix followed by
		/// "Zone/Grower" is not.
		/// </summary>
		private static bool IsTransientFarmhandState(string key)
		{
			return key.StartsWith(ModDataPrefix, StringComparison.Ordinal)
				&& (
					key[ModDataPrefix.Length..].StartsWith("Target/", StringComparison.Ordinal)
					|| key[ModDataPrefix.Length..].StartsWith("Phase/", StringComparison.Ordinal)
					|| key[ModDataPrefix.Length..].StartsWith("Report/", StringComparison.Ordinal)
					|| key[ModDataPrefix.Length..].StartsWith("Issue/", StringComparison.Ordinal)
					|| key[ModDataPrefix.Length..].StartsWith("Start/", StringComparison.Ordinal)
					|| key[ModDataPrefix.Length..].StartsWith("Location/", StringComparison.Ordinal));
		}

		private static bool IsFarmhouse(Building? building)
		{
			// A null building compares as null against "Farmhouse" and so returns false.
			return string.Equals(building?.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Nothing is restored, so buildings stay at their new tiles.
		/// </summary>
		public void Cleanup(string suiteId)
		{
		}

		private void MoveEveryBuilding()
		{
			if (farm is null)
			{
				throw new InvalidOperationException("FarmMover validation has no target farm.");
			}
			List<Microsoft.Xna.Framework.Rectangle> planned = [];
			// Larger footprints are placed first so they get the open space before smaller
			// buildings fill it.
			foreach (BuildingSnapshot entry in buildings.OrderByDescending(entry => entry.Building.tilesWide.Value * entry.Building.tilesHigh.Value))
			{
				Building building = entry.Building;
				Point destination = FindDestination(building, entry.X, entry.Y, planned);
				building.tileX.Value = destination.X;
				building.tileY.Value = destination.Y;
				building.parentLocationName.Value = farm.NameOrUniqueName;
				// Each building's interior parent is refreshed right after its tile and parent
				// name change.
				building.UpdateIndoorParent();
				// The unpadded rectangle is stored; the padding is applied only when comparing.
				planned.Add(new Microsoft.Xna.Framework.Rectangle(destination.X, destination.Y, building.tilesWide.Value, building.tilesHigh.Value));
				movedCount++;
			}
		}

		private Point FindDestination(Building building, int originalX, int originalY, IReadOnlyList<Microsoft.Xna.Framework.Rectangle> planned)
		{
			if (farm is null)
			{
				throw new InvalidOperationException("FarmMover validation has no target farm.");
			}
			Farm target = farm;
			int width = building.tilesWide.Value;
			int height = building.tilesHigh.Value;
			// The largest origin leaves at least one free tile past the building; with a map 80
			// tiles wide and a width of 5, maximumX is 74, the building covers 74 to 78, and tile
			// 79 stays clear.
			int maximumY = target.Map.Layers[0].LayerHeight - height - 1;
			int maximumX = target.Map.Layers[0].LayerWidth - width - 1;
			// The scan runs row by row from the top-left, so the first tile that fits is returned.
			for (int y = SearchStart; y <= maximumY; y++)
			{
				for (int x = SearchStart; x <= maximumX; x++)
				{
					// Only the exact original origin is skipped, so shifted spots that overlap the
					// old footprint are still allowed.
					if (x == originalX && y == originalY)
					{
						continue;
					}
					Microsoft.Xna.Framework.Rectangle candidate = new(x, y, width, height);
					Microsoft.Xna.Framework.Rectangle padded = new(
						x - PlannedPadding,
						y - PlannedPadding,
						width + PlannedPadding * 2,
						height + PlannedPadding * 2);
					// Example: a planned building at x 10 and 3 wide covers 10 to 12; a candidate
					// must start at 15 or later, leaving 13 and 14 empty.
					if (planned.Any(other => padded.Intersects(new Microsoft.Xna.Framework.Rectangle(
						other.X - PlannedPadding,
						other.Y - PlannedPadding,
						other.Width + PlannedPadding * 2,
						other.Height + PlannedPadding * 2))))
					{
						continue;
					}

					bool fits = true;
					for (int tileY = y; tileY < y + height && fits; tileY++)
					{
						for (int tileX = x; tileX < x + width; tileX++)
						{
							Vector2 tile = new(tileX, tileY);
							// The building itself is excluded; buildings already moved are tested
							// at their new tiles.
							bool occupiedByExistingBuilding = target.buildings.Any(other =>
								!ReferenceEquals(other, building)
								&& other.occupiesTile(tileX, tileY, false));
							// The test point lies one pixel inside the tile's top-left corner.
							bool largeFeature = target.largeTerrainFeatures.Any(feature =>
								feature.getBoundingBox().Contains(tileX * Game1.tileSize + 1, tileY * Game1.tileSize + 1));
							// The tile is rejected if the Back layer is missing or has no tile
							// there, or if an object, terrain feature, other building or large
							// feature covers it.
							if (target.Map.GetLayer("Back")?.Tiles[tileX, tileY] is null
								|| target.objects.ContainsKey(tile)
								|| target.terrainFeatures.ContainsKey(tile)
								|| occupiedByExistingBuilding
								|| largeFeature)
							{
								fits = false;
								break;
							}
						}
					}
					if (fits)
					{
						return candidate.Location;
					}
				}
			}
			// The throw leaves the buildings placed earlier in this run at their new tiles.
			throw new InvalidOperationException($"No alternate Homestead position can fit {building.buildingType.Value}.");
		}

		private IDictionary<string, string> Status(string state)
		{
			// Reports the counters as they stand, so Setup and Update show the results of the
			// move.
			return new Dictionary<string, string>
			{
				["State"] = state,
				["Location"] = farm?.NameOrUniqueName ?? "none",
				["MoveEntryPointValidated"] = moveCapabilityValidated.ToString(),
				["BuildingsExpected"] = buildings.Count.ToString(),
				["BuildingsMoved"] = movedCount.ToString(),
				["FarmhousesProtected"] = protectedFarmhouses.Count.ToString(),
			};
		}

		/// <summary>
		/// X and Y hold the building's tile from before the move.
		/// </summary>
		private sealed record BuildingSnapshot(
			Building Building,
			int X,
			int Y,
			GameLocation? Indoors,
			long Owner,
			IReadOnlyDictionary<string, string> ModData);
	}
}
