/*
 * Checks that run after the scenario's work waves, plus a few helpers that put tagged fixtures
 * back into a known state between waves. Each helper finds props by their FixtureKey tag in
 * modData and reads game state directly, such as crop flags, machine output, fruit counts and
 * crab-pot bait. Lookups span Game1.locations and, where needed, the interiors of farm buildings.
 * Missing props usually make a check return false, while the state-setting helpers throw instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley.Buildings;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Objects.Trinkets;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using StardewValley.Util;
using SObject = StardewValley.Object;

namespace HomesteadFarmhands
{
    /// <summary>Marks game objects for the explicit in-game automation scenario.</summary>
    internal sealed partial class FarmhandsTestScenario
    {
        private static bool TaggedGrassWasUsed(Farm farm)
        {
            // Grass fixtures are created with 4 weeds. The check passes if any tagged grass now
            // has fewer, or if no tagged grass is left at all.
            return farm.terrainFeatures.Values.OfType<Grass>().Any(grass => grass.modData.GetValueOrDefault(FixtureKey) == "rancher-grass" && grass.numberOfWeeds.Value < 4)
                || !farm.terrainFeatures.Values.OfType<Grass>().Any(grass => grass.modData.GetValueOrDefault(FixtureKey) == "rancher-grass");
        }

        private static bool AutoGrabberWasRetired(Farm farm)
        {
            // Looks through every animal house on the farm, not just the fixture's barn. It
            // requires that no "(BC)165" object remains and that some chest named "Retired
            // Auto-Grabber Storage" exists.
            bool retiredAutoGrabber = farm.buildings.Select(building => building.GetIndoors()).OfType<AnimalHouse>().SelectMany(house => house.Objects.Values).All(obj => obj.QualifiedItemId != "(BC)165");
            bool retiredChestExists = farm.buildings.Select(building => building.GetIndoors()).OfType<AnimalHouse>().SelectMany(house => house.Objects.Values).OfType<Chest>().Any(chest => chest.Name == "Retired Auto-Grabber Storage");
            return retiredAutoGrabber && retiredChestExists;
        }

        private static bool HasTaggedTerrain(GameLocation location, string tag)
        {
            return location.terrainFeatures.Values.Any(feature => feature.modData.GetValueOrDefault(FixtureKey) == tag);
        }

        private static bool HasTaggedCrop(GameLocation location, string tag)
        {
            return location.terrainFeatures.Values.OfType<HoeDirt>().Any(dirt => dirt.modData.GetValueOrDefault(FixtureKey) == tag && dirt.crop != null);
        }

        private static bool TaggedHarvestedCropWasProcessed(GameLocation location, string tag)
        {
            Crop crop = FindTaggedDirt(location, tag)?.crop;
            // A missing dirt tile or crop passes three false flags. The decision itself is left to
            // IntegrationVerificationLogic.
            return IntegrationVerificationLogic.HarvestedCropWasProcessed(crop != null, crop != null && crop.dead.Value, crop != null && CropWorkEngine.IsHarvestable(crop));
        }

        private static bool TaggedDeadCropWasCleared(GameLocation location, string tag)
        {
            Crop crop = FindTaggedDirt(location, tag)?.crop;
            return IntegrationVerificationLogic.DeadCropWasCleared(crop != null, crop != null && crop.dead.Value);
        }

        private static bool OutdoorBareTileStayedEmpty(Farm farm)
        {
            // Reads the "X,Y" string stored by the field fixtures. For example, "12,8" passes only
            // if tile (12,8) has no terrain feature. A missing or malformed value returns false.
            string[] coordinates = farm.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/TestExpected/farmer-bare")?.Split(',') ?? Array.Empty<string>();
            return coordinates.Length == 2
                && int.TryParse(coordinates[0], out int tileX)
                && int.TryParse(coordinates[1], out int tileY)
                && !farm.terrainFeatures.ContainsKey(new Vector2(tileX, tileY));
        }

        private static HoeDirt? FindTaggedDirt(GameLocation location, string tag)
        {
            return location.terrainFeatures.Values.OfType<HoeDirt>().FirstOrDefault(dirt => dirt.modData.GetValueOrDefault(FixtureKey) == tag);
        }

        private static void GrowTaggedCropCompletely(GameLocation location, string tag)
        {
            Crop? crop = FindTaggedDirt(location, tag)?.crop;
            // Throws rather than skipping, so a lost fixture stops the mid-day wave setup.
            if (crop == null)
                throw new InvalidOperationException($"The tagged crop '{tag}' is missing before the mid-day wave.");
            crop.growCompletely();
        }

        private static Vector2 GetExpectedTile(Farm farm, string name)
        {
            string[] coordinates = farm.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/TestExpected/" + name)?.Split(',') ?? Array.Empty<string>();
            // Needs exactly two integer parts. A missing key gives an empty array and the method
            // throws.
            if (coordinates.Length != 2 || !int.TryParse(coordinates[0], out int tileX) || !int.TryParse(coordinates[1], out int tileY))
                throw new InvalidOperationException($"The expected test tile '{name}' is missing.");
            return new Vector2(tileX, tileY);
        }

        private static void SetTaggedMachineReady(GameLocation location, string tag, string outputId)
        {
            SObject? machine = location.Objects.Values.FirstOrDefault(obj => obj.modData.GetValueOrDefault(FixtureKey) == tag);
            if (machine == null)
                throw new InvalidOperationException($"The tagged machine '{tag}' is missing.");
            // Sets the same readiness fields as AddReadyMachine but leaves lastInputItem as it is.
            machine.heldObject.Value = ItemRegistry.Create<SObject>(outputId);
            machine.minutesUntilReady.Value = 0;
            machine.readyForHarvest.Value = true;
            machine.showNextIndex.Value = true;
        }

        private static void SetTaggedMachineReadyAnywhere(Farm farm, string tag, string outputId)
        {
            // Searches every game location and then this farm's building interiors. The first
            // location holding the tag is used, and the method throws if none does.
            GameLocation candidate = Game1.locations.Concat(farm.buildings.Select(building => building.GetIndoors())).Where(location => location != null).FirstOrDefault(location => location!.Objects.Values.Any(obj => obj.modData.GetValueOrDefault(FixtureKey) == tag)) ?? throw new InvalidOperationException($"No location contains the tagged machine '{tag}'.");
            SetTaggedMachineReady(candidate, tag, outputId);
        }

        private static bool IsTaggedMachineEmpty(GameLocation location, string tag)
        {
            SObject? machine = location.Objects.Values.FirstOrDefault(obj => obj.modData.GetValueOrDefault(FixtureKey) == tag);
            // Returns false when the tagged machine is missing, so an absent machine never counts
            // as emptied.
            return machine != null && machine.heldObject.Value == null && !machine.readyForHarvest.Value;
        }

        private static bool IsTaggedTapperCollected(GameLocation location, string tag)
        {
            SObject? machine = location.Objects.Values.FirstOrDefault(obj => obj.modData.GetValueOrDefault(FixtureKey) == tag);
            return machine != null && IntegrationVerificationLogic.TapperOutputWasCollected(machine.readyForHarvest.Value);
        }

        private static bool IsTaggedMachineEmptyAnywhere(string tag)
        {
            return Game1.locations.Concat(Game1.locations.OfType<Farm>().SelectMany(farm => farm.buildings.Select(building => building.GetIndoors())))
                .Where(location => location != null).Any(location => IsTaggedMachineEmpty(location!, tag));
        }

        private static bool IsTaggedMachineReadyAnywhere(string tag)
        {
            return Game1.locations.Concat(Game1.locations.OfType<Farm>().SelectMany(farm => farm.buildings.Select(building => building.GetIndoors())))
                .Where(location => location != null).SelectMany(location => location!.Objects.Values)
                .Any(machine => machine.modData.GetValueOrDefault(FixtureKey) == tag && machine.heldObject.Value != null && machine.readyForHarvest.Value);
        }

        private static int TaggedFruitCount(GameLocation location, string tag)
        {
            // Returns -1 when no tagged fruit tree exists, which keeps a missing tree apart from
            // one with zero fruit.
            return location.terrainFeatures.Values.OfType<FruitTree>().FirstOrDefault(tree => tree.modData.GetValueOrDefault(FixtureKey) == tag)?.fruit.Count ?? -1;
        }

        private static bool GreenhouseTreeSlotsContainNoCropDirt(GameLocation greenhouse)
        {
            // Passes when each tree slot either has no terrain feature or has something other than
            // HoeDirt.
            return SupportWorkEngine.GetGreenhouseLayout(greenhouse).TreeSlots.All(point => !greenhouse.terrainFeatures.TryGetValue(new Vector2(point.X, point.Y), out TerrainFeature? feature) || feature is not HoeDirt);
        }

        private static bool TaggedCrabPotsAreHarvestedAndDeluxeBaited()
        {
            // Only pots in Game1.locations are counted, and there must be exactly three. The
            // fixtures start with (O)685 bait or none, so passing requires every pot to be emptied
            // and then baited again with "(O)DeluxeBait".
            CrabPot[] pots = Game1.locations.SelectMany(location => location.Objects.Values).OfType<CrabPot>().Where(pot => pot.modData.ContainsKey(FixtureKey)).ToArray();
            return pots.Length == 3 && pots.All(pot => pot.heldObject.Value == null && !pot.readyForHarvest.Value && pot.bait.Value?.QualifiedItemId == "(O)DeluxeBait");
        }

        private static bool TaggedCrabPotsAreHarvestedButAwaitingBait()
        {
            CrabPot[] pots = Game1.locations.SelectMany(location => location.Objects.Values).OfType<CrabPot>().Where(pot => pot.modData.ContainsKey(FixtureKey)).ToArray();
            // All three pots must be emptied, and at least one must still be without bait.
            return pots.Length == 3 && pots.All(pot => pot.heldObject.Value == null && !pot.readyForHarvest.Value) && pots.Any(pot => pot.bait.Value == null);
        }

        private static bool HasTaggedReadyCrabPot()
        {
            // True while any tagged pot still holds a catch flagged ready for harvest.
            return Game1.locations.SelectMany(location => location.Objects.Values).OfType<CrabPot>()
                .Any(pot => pot.modData.ContainsKey(FixtureKey) && pot.heldObject.Value != null && pot.readyForHarvest.Value);
        }
    }
}
