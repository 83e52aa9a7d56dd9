#if TEST_DATA || DEBUG
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Constants;
using StardewValley.GameData.Buildings;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Tools;
using StardewValley.TerrainFeatures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HomesteadFarmhands;

internal sealed partial class FarmhandsTestScenario
{
	private (int Passes, List<string> Failures) Evaluate(Farm farm, Building lodge)
	{
		(int Passes, List<string> Failures) morning = EvaluateMorning(farm, lodge);
		int passes = morning.Passes;
		List<string> failures = morning.Failures;
		if (!farm.modData.ContainsKey(MiddayTriggeredKey))
			return (passes, failures);

		// Mid-day assertions.
		GameLocation greenhouse = GetGreenhouse(lodge, farm);
		Check("farmer harvested the crop which matured mid-day", TaggedHarvestedCropWasProcessed(farm, "farmer-growing"), failures, ref passes);
		Check("grower harvested the greenhouse crop which matured mid-day", TaggedHarvestedCropWasProcessed(greenhouse, "grower-growing"), failures, ref passes);
		Check("gardener cleared debris which appeared mid-day", !HasTaggedObject(farm, "midday-debris"), failures, ref passes);
		Check("rancher walked toward the mid-day truffle before collecting it", farm.modData.GetValueOrDefault(RancherRouteObservedKey) == "true", failures, ref passes);
		Check("rancher collected the truffle which appeared mid-day", !HasTaggedObject(farm, "midday-rancher"), failures, ref passes);
		Check("grower collected tapper output which became ready mid-day", IsTaggedTapperCollected(farm, "ready-tapper"), failures, ref passes);
		Check("gardener collected lightning-rod output which became ready mid-day", IsTaggedMachineEmpty(farm, "ready-lightning-rod"), failures, ref passes);
		Check("gardener collected solar-panel output which became ready mid-day", IsTaggedMachineEmpty(farm, "ready-solar-panel"), failures, ref passes);
		Check("gardener collected passive producer output which became ready mid-day", IsTaggedMachineEmptyAnywhere("ready-passive-producer"), failures, ref passes);
		Check("gardener left the player-fed machine ready for manual collection mid-day", IsTaggedMachineReadyAnywhere("ready-player-machine"), failures, ref passes);
		Check("grower harvested fruit which appeared mid-day", TaggedFruitCount(farm, "outdoor-fruit-tree") == 0, failures, ref passes);
		Check("crabber collected Aquarium output which appeared mid-day", TaggedAquariumOutputIsEmpty(farm), failures, ref passes);
		Check("crabber began the visible route before clearing a mid-day crab pot", farm.modData.GetValueOrDefault(CrabberRouteObservedKey) == "true", failures, ref passes);
		Check("crabber completed the harvest queue before starting a separate bait queue", farm.modData.GetValueOrDefault(CrabberSplitObservedKey) == "true", failures, ref passes);
		Check("crabber collected and Deluxe-rebaited pots which became ready mid-day", TaggedCrabPotsAreHarvestedAndDeluxeBaited(), failures, ref passes);
		return (passes, failures);
	}

	private (int Passes, List<string> Failures) EvaluateMorning(Farm farm, Building lodge)
	{
		Chest harvestChest = buildings.GetRoleChest(lodge, "Harvest");
		GameLocation greenhouse = GetGreenhouse(lodge, farm);
		var failures = new List<string>();
		int passes = 0;

		Check("Farmhands scenario is installed on a Homestead", FarmhandData.IsHomestead(farm), failures, ref passes);
		Check("gardener forage policy accepts its Main Farm plot and rejects the adjacent plot",
			GardenerScopeLogic.ShouldCollectLooseForage(false, true, 20, 35, true) &&
			!GardenerScopeLogic.ShouldCollectLooseForage(false, true, 20, 36, true),
			failures, ref passes);
		Check("rancher special-order collection policy counts a new animal-product stack exactly once",
			FarmhandSpecialOrderPolicy.GetNewCollectionCount(2, hasBeenInInventory: false) == 2 &&
			FarmhandSpecialOrderPolicy.GetNewCollectionCount(2, hasBeenInInventory: true) == 0,
			failures, ref passes);
		Check("Farmhands scenario did not alter the Main Farm",
			farm != Game1.getFarm() && !Game1.getFarm().modData.ContainsKey(ScenarioKey) &&
			!Game1.getFarm().buildings.Any(building => building.modData.ContainsKey(FixtureKey)), failures, ref passes);
		Check("all test building entrances are reachable from the Farmhand Lodge",
			TestBuildingEntrancesAreReachable(farm, lodge), failures, ref passes);
		Check("HARVEST contains produce", harvestChest is not null && harvestChest.Items.Any(item => item is not null), failures, ref passes);
		Check("player received a Prismatic Pickaxe", PlayerHas("(T)PrismaticPickaxe"), failures, ref passes);
		Check("player received a Prismatic Axe", PlayerHas("(T)PrismaticAxe"), failures, ref passes);
		Check("player received a Farm Mover", PlayerHas("(BC)org.draronex.farmmoever_FarmMover"), failures, ref passes);
		Check("Farm Mover texture loaded at its packaged 16x32 size", FarmMoverTextureLoads(), failures, ref passes);
		Check("player received an Iridium Rod with Deluxe Bait and Spinner", PlayerHasEquippedValidationRod(), failures, ref passes);
		Check("farmer harvested the mature crop", TaggedHarvestedCropWasProcessed(farm, "farmer-mature"), failures, ref passes);
		Check("farmer cleared the dead crop", TaggedDeadCropWasCleared(farm, "farmer-dead"), failures, ref passes);
		Check("workers preserved prepared empty outdoor dirt instead of planting it", FindTaggedDirt(farm, "farmer-empty") is HoeDirt dirt && dirt.crop is null,
			failures, ref passes);
		Check("workers preserved the bare outdoor field tile instead of hoeing or planting it", OutdoorBareTileStayedEmpty(farm),
			failures, ref passes);
		Check("rancher removed loose outdoor animal product", !HasTaggedObject(farm, "rancher-outdoor"), failures, ref passes);
		Check("rancher removed loose coop animal product", !HasTaggedAnimalHouseObject(farm, "rancher-coop"), failures, ref passes);
		Check("rancher petted every animal", farm.getAllFarmAnimals().All(animal => animal.wasPet.Value), failures, ref passes);
		Check("rancher fed every animal using silo hay or pasture grass", farm.getAllFarmAnimals().All(animal => animal.fullness.Value == 255), failures, ref passes);
		Check("each silo definition holds one full 999-hay stack",
			Game1.buildingData.TryGetValue("Silo", out BuildingData siloData) && siloData.HayCapacity == FarmhandAnimalCarePolicy.SiloCapacity,
			failures, ref passes);
		Check(
			"rancher used pasture grass after the hay supply ran out",
			TaggedGrassWasUsed(farm),
			failures,
			ref passes);
		Check(
			"rancher refilled the silo with the supplied Iridium Scythe",
			farm.piecesOfHay.Value > 0,
			failures,
			ref passes);
		Check(
			"rancher preserved a one-day pasture reserve while refilling the silo",
			farm.terrainFeatures.Values.OfType<Grass>()
				.Where(grass =>
					grass.grassType.Value is Grass.springGrass or
					Grass.blueGrass)
				.Sum(grass => Math.Max(0, grass.numberOfWeeds.Value))
			>= farm.getAllFarmAnimals().Distinct().Sum(animal =>
				Math.Max(1, animal.GetAnimalData()?.GrassEatAmount ?? 2)),
			failures,
			ref passes);
		Check(
			"rancher opened automatic barn/coop doors before feeding",
			Game1.GetAllLocations()
				.OfType<AnimalHouse>()
				.All(house => house.modData.GetValueOrDefault(CoopHayDoorManager.OpenedByRancherKey) == "true"),
			failures,
			ref passes);
		Check("rancher unloaded and then restored the vanilla hopper",
			GetOwnedObjectCount(Game1.player, "(O)178") == 1 &&
			farm.getAllFarmAnimals().SelectMany(animal => animal.home.modData.Pairs)
				.Any(pair => pair.Key.EndsWith("ha-hopper-hay") && pair.Value.Length > 0 && pair.Value != "0"),
			failures,
			ref passes);
		Check("rancher opened every animal door", farm.buildings.Where(building =>
			building.GetIndoors() is AnimalHouse).All(building => building.animalDoorOpen.Value), failures, ref passes);
		Check("rancher always succeeded at milking and shearing", farm.getAllFarmAnimals().Where(animal =>
			animal.GetAnimalData()?.HarvestTool is not null).All(animal => animal.currentProduce.Value is null),
			failures, ref passes);
		Check("rancher collected Slime Hutch products", !HasTaggedObjectInBuilding<SlimeHutch>(farm, "slime-product"), failures, ref passes);
		Check("rancher collected loose Slime Hutch eggs", !HasTaggedObjectInBuilding<SlimeHutch>(farm, "slime-egg"), failures, ref passes);
		Check("rancher opened and collected Slime Balls", !HasTaggedObjectInBuilding<SlimeHutch>(farm, "slime-ball"), failures, ref passes);
		Check("Slime Hutch egg reached HARVEST", harvestChest is not null && harvestChest.Items.Any(item => item?.QualifiedItemId == "(O)680"),
			failures, ref passes);
		Check("Slime Ball yielded Slime instead of storing the placed object",
			harvestChest is not null &&
				harvestChest.Items.Where(item => item?.QualifiedItemId == "(O)766").Sum(item => item.Stack) >= 11 &&
				harvestChest.Items.All(item => item?.QualifiedItemId != "(BC)56"),
			failures, ref passes);
		Check("rancher filled every Slime Hutch water trough", farm.buildings.Select(building => building.GetIndoors()).OfType<SlimeHutch>().All(hutch =>
			Enumerable.Range(0, hutch.waterSpots.Length).All(index => hutch.waterSpots[index])), failures, ref passes);
		Check("automatic grabber was retired into ordinary storage", AutoGrabberWasRetired(farm), failures, ref passes);
		Check("gardener cleared the twig", !HasTaggedObject(farm, "gardener-twig"), failures, ref passes);
		Check("gardener cleared the stone", !HasTaggedObject(farm, "gardener-stone"), failures, ref passes);
		Check("gardener cleared the weed", !HasTaggedObject(farm, "gardener-weed"), failures, ref passes);
		Check("gardener collected the loose wild-tree seed", !HasTaggedObject(farm, "gardener-loose-seed"), failures, ref passes);
		Check("gardener cleared the unprotected wild seedling", !HasTaggedTerrain(farm, "gardener-seedling"), failures, ref passes);
		Check("gardener preserved the player-protected seedling", HasTaggedTerrain(farm, "protected-seedling"), failures, ref passes);
		Check("gardener repaired the broken fence using SUPPLIES", TaggedFenceWasRepaired(farm), failures, ref passes);
		Check("gardener gathered homestead forage", !HasTaggedObject(farm, "homestead-forage"), failures, ref passes);
		Check("grower collected the ready tapper output", IsTaggedTapperCollected(farm, "ready-tapper"), failures, ref passes);
		Check("grower harvested moss from the tapped tree", TaggedTreeHasNoMoss(farm, "tapped-tree"), failures, ref passes);
		Check("gardener emptied the lightning rod", IsTaggedMachineEmpty(farm, "ready-lightning-rod"), failures, ref passes);
		Check("gardener emptied the solar panel", IsTaggedMachineEmpty(farm, "ready-solar-panel"), failures, ref passes);
		Check("gardener emptied a passive Mushroom Log inside the coop", IsTaggedMachineEmptyAnywhere("ready-passive-producer"), failures, ref passes);
		Check("gardener preserved a ready player-fed Bait Maker inside the coop", IsTaggedMachineReadyAnywhere("ready-player-machine"), failures, ref passes);
		Check("gardener preserved a mature fruit tree", HasTaggedTerrain(farm, "outdoor-fruit-tree"), failures, ref passes);
		Check("grower harvested the outdoor fruit tree", TaggedFruitCount(farm, "outdoor-fruit-tree") == 0, failures, ref passes);
		Check("legacy fish pond converted into one compact Aquarium with eight stocked tanks",
			HasConvertedAquarium(farm), failures, ref passes);
		Check("crabber collected Aquarium tank output", TaggedAquariumOutputIsEmpty(farm), failures, ref passes);
		Check("crabber completed the Aquarium population request from SUPPLIES", AquariumRequestIsComplete(farm), failures, ref passes);
		Check("grower harvested the greenhouse crop", TaggedHarvestedCropWasProcessed(greenhouse, "grower-mature"), failures, ref passes);
		Check("grower planted the connected greenhouse crop bed", FindTaggedDirt(greenhouse, "grower-empty")?.crop is not null, failures, ref passes);
		Check("grower never tilled or planted crops in isolated greenhouse fruit-tree slots",
			GreenhouseTreeSlotsContainNoCropDirt(greenhouse), failures, ref passes);
		Check("grower harvested greenhouse fruit", TaggedFruitCount(greenhouse, "grower-fruit-tree") == 0, failures, ref passes);
		Check("crabber emptied and Deluxe-rebaited both tagged ready crab pots", TaggedCrabPotsAreHarvestedAndDeluxeBaited(), failures, ref passes);

		return (passes, failures);
	}

	private static void ValidateAutoFeedDisabled(Farm farm, Building coop)
	{
		if (coop.GetIndoors() is not AnimalHouse animalHouse)
			throw new InvalidOperationException("The Farmhands validation coop has no AnimalHouse interior.");

		int availableHay = farm.piecesOfHay.Value;
		farm.piecesOfHay.Value = 1;
		animalHouse.feedAllAnimals();

		bool vanillaNotPerformed = animalHouse.Objects.Values.All(item => item?.QualifiedItemId != "(O)178");
		bool haySupplyUnchanged = farm.piecesOfHay.Value == 1;
		farm.piecesOfHay.Value = availableHay;
		if (!vanillaNotPerformed || !haySupplyUnchanged)
			throw new InvalidOperationException("The vanilla barn/coop auto-feeder remained active during Farmhands validation setup.");
	}

	/// <summary>The conversion fixture has an Aquarium and no legacy fish pond.</summary>
	private static bool HasConvertedAquarium(Farm farm)
		=> !farm.buildings.OfType<FishPond>().Any() &&
		   farm.buildings.FirstOrDefault(building =>
			   building.modData.GetValueOrDefault(FixtureKey) == "aquarium") is Building aquarium &&
		   AquariumManager.AllTanksStocked(aquarium);

	/// <summary>True only when the ready first tank was collected and holds no output.</summary>
	private static bool TaggedAquariumOutputIsEmpty(Farm farm)
	{
		if (farm.buildings.FirstOrDefault(building =>
			building.modData.GetValueOrDefault(FixtureKey) == "aquarium") is not Building aquarium ||
			AquariumManager.GetTanks(aquarium).FirstOrDefault() is not StardewValley.Object tank)
		{
			return false;
		}

		return tank.heldObject.Value is null && !tank.readyForHarvest.Value;
	}

	/// <summary>True when the first tank's population request has been delivered.</summary>
	private static bool AquariumRequestIsComplete(Farm farm)
		=> farm.buildings.FirstOrDefault(building =>
			building.modData.GetValueOrDefault(FixtureKey) == "aquarium") is Building aquarium &&
		   AquariumManager.GetTanks(aquarium).FirstOrDefault() is StardewValley.Object template &&
		   template.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/Aquarium/RequestCount") == "0";

	private static bool PlayerHas(string qualifiedId)
		=> Game1.player.Items.Any(item => item?.QualifiedItemId == qualifiedId);

	private static int GetOwnedObjectCount(Farmer who, string qualifiedId)
		=> who.Items.Where(item => item?.QualifiedItemId == qualifiedId).Sum(item => item.Stack);

	/// <summary>Catches coordinate and building-layout errors.</summary>
	private static bool TestBuildingEntrancesAreReachable(Farm farm, Building lodge)
	{
		Point frontDoor = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
		HashSet<GardenerPoint> reachable = WorkerRoutePlanner.GetGardenerReachableArea(farm, frontDoor);
		return farm.buildings
			.Where(building =>
				building != lodge &&
				building.modData.ContainsKey(FixtureKey) &&
				building.humanDoor.X >= 0 &&
				building.humanDoor.Y >= 0)
			.All(building =>
			{
				Point point = WorkerRoutePlanner.GetFrontDoorPoint(building);
				return reachable.Contains(new GardenerPoint(point.X, point.Y));
			});
	}

	/// <summary>Validates the packaged texture used by the Farm Mover.</summary>
	private bool FarmMoverTextureLoads()
	{
		if (farmMoverTextureValid.HasValue)
			return farmMoverTextureValid.Value;
		try
		{
			Texture2D texture = Game1.content.Load<Texture2D>("LooseSprites/org.draronex.farmmoever");
			return (farmMoverTextureValid = texture.Width == 16 && texture.Height == 32).Value;
		}
		catch
		{
			farmMoverTextureValid = false;
			return false;
		}
	}

	/// <summary>True only for the exact Iridium Rod loadout the scenario supplies.</summary>
	private static bool PlayerHasEquippedValidationRod()
		=> Game1.player.Items.OfType<FishingRod>().Any(rod =>
			rod.UpgradeLevel == 3 &&
			rod.attachments.Count > 1 &&
			rod.attachments[0]?.QualifiedItemId == "(O)908" &&
			rod.attachments[0].Stack == 999 &&
			rod.attachments[1]?.QualifiedItemId == "(O)686");

	private static void Check(string description, bool passed, List<string> failures, ref int passes)
	{
		if (passed)
			passes++;
		else
			failures.Add(description);
	}

	private static readonly (string Item, int Quantity)[] RelayExpectedItems =
	{
		("(O)24", 111), ("(O)388", 112), ("(O)390", 113), ("(O)382", 114),
		("(O)771", 115), ("(O)92", 116), ("(O)178", 117), ("(O)709", 118),
		("(O)330", 119), ("(O)378", 120), ("(O)380", 121), ("(O)384", 122)
	};
}
#endif
