/*
 * Builds the integration scenario on a Homestead farm, plus the console helpers that warp to its
 * Aquarium, restock it, verify it, clean up a half-built setup and advance it into the mid-day
 * phase. Bootstrap clears the farm, places and tags the fixture buildings, fills the lodge chests,
 * spreads the outdoor fixtures over a block of open tiles, and sets the calendar, weather and
 * lodge hiring data. Only then does it start the roster and work day, and it sets the phase to
 * "waiting-for-seeds". The phase value in farm.modData and the phaseTicks counter are shared with
 * Restock and BeginMiddayWave, which reset the counter whenever they change the phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Tools;
using Object = StardewValley.Object;

namespace HomesteadFarmhands
{
    /// <summary>
    /// Development-only runtime integration suite for HomesteadFarmhands.
    /// </summary>
    internal sealed partial class FarmhandsTestScenario
    {
        private void Bootstrap(Farm farm)
        {
            // The homestead is wiped first, so the buildings, chests and tiles chosen below don't
            // collide with objects left from an earlier run.
            ClearEntireHomestead(farm);

            // An existing greenhouse is reused, and one is placed only when the farm has none.
            Building greenhouse = farm.buildings.FirstOrDefault(IsGreenhouse)
                ?? PlaceBuilding(farm, "Greenhouse", "greenhouse");
            Building coop = PlaceBuilding(farm, "Big Coop", "coop");
            Building barn = PlaceBuilding(farm, "Big Barn", "barn");
            PlaceBuilding(farm, "Silo", "silo");
            Building slimeHutch = PlaceBuilding(farm, "Slime Hutch", "slime-hutch");
            // The pattern both checks the building's runtime type and binds it, so a non-FishPond
            // result stops the setup before any pond field is written.
            if (PlaceBuilding(farm, "Fish Pond", "legacy-fish-pond") is not FishPond legacyPond)
                throw new InvalidOperationException("The Fish Pond building data didn't create a FishPond instance.");
            // The pond is filled to three of three occupants with a needed item and a pending
            // output, so the migration below has a populated pond to convert.
            legacyPond.fishType.Value = "698";
            legacyPond.currentOccupants.Value = 3;
            legacyPond.maxOccupants.Value = 3;
            legacyPond.neededItem.Value = ItemRegistry.Create("(O)390", 1);
            legacyPond.neededItemCount.Value = 1;
            legacyPond.output.Value = ItemRegistry.Create<Object>("(O)812", 1);
            // After migration the compact Aquarium must exist on the farm, or setup throws.
            // Tagging it with FixtureKey lets CleanupPartialBootstrap remove it later like the
            // other fixture buildings.
            aquariums.MigrateOutdoorPonds();
            Building aquarium = farm.buildings.FirstOrDefault(AquariumManager.IsAquarium)
                ?? throw new InvalidOperationException("The legacy Fish Pond wasn't converted into a compact Aquarium building.");
            aquarium.modData[FixtureKey] = "aquarium";
            Building lodge = PlaceTestLodge(farm, 32);
            // Entrance reachability is ensured once every building, including the lodge and the
            // converted Aquarium, is in place, and before any tile search runs.
            EnsureTestBuildingEntrancesReachable(farm, lodge, greenhouse, coop, barn, slimeHutch, aquarium);
            StockAquariumFixtures(aquarium);

            AddAnimals(coop, barn);
            // Auto-feed is validated only after AddAnimals, so the coop already holds the animals
            // whose feeding is checked.
            ValidateAutoFeedDisabled(farm, coop);

            // The stations have to exist before the role chests can be looked up; a missing Supply
            // or Harvest chest throws.
            buildings.EnsureStations(lodge);
            Chest supply = buildings.GetRoleChest(lodge, "Supply")
                ?? throw new InvalidOperationException("The test lodge SUPPLIES chest wasn't created.");
            Chest harvest = buildings.GetRoleChest(lodge, "Harvest")
                ?? throw new InvalidOperationException("The test lodge HARVEST chest wasn't created.");
            // Both chests are emptied so each holds only what is added here. That leaves the
            // supply chest with no seeds, which the phase set below waits on.
            supply.Items.Clear();
            harvest.Items.Clear();
            AddInitialTools(supply);
            AddItem(supply, "(O)390", 1);
            AddItem(supply, "(O)685", 8);
            AddItem(supply, "(O)DeluxeBait", 8);
            AddItem(supply, "(O)322", 1);
            AddItem(supply, "(W)66", 1);
            farm.piecesOfHay.Value = 5;

            // The 32 tiles are split into consecutive slices: 0–9 field, 10–19 gardener, 20–21
            // rancher, 22–26 expanded roles and 27–31 silo grass, which is 10+10+2+5+5 = 32. Fewer
            // tiles would leave later slices short, so the count is checked first.
            IReadOnlyList<Vector2> tiles = FindOpenTiles(farm, lodge, 32);
            if (tiles.Count < 32)
                throw new InvalidOperationException(
                    $"Only {tiles.Count} usable test tiles were found near the lodge; 32 are required.");
            List<Point> fieldTiles = CreateFieldFixtures(farm, tiles.Take(10).ToArray());
            CreateGardenerFixtures(farm, tiles.Skip(10).Take(10).ToArray());
            CreateRancherFixtures(farm, coop, tiles.Skip(20).Take(2).ToArray());
            CreateExpandedRoleFixtures(farm, barn, slimeHutch, tiles.Skip(22).Take(5).ToArray());
            CreateSiloGrassFixtures(farm, tiles.Skip(27).Take(5).ToArray());
            CreateGreenhouseFixtures(greenhouse);
            CreateCrabPotFixtures();

            Game1.year = 2;
            Game1.currentSeason = "spring";
            Game1.dayOfMonth = 1;
            // The clock never starts before 610; with a WorkStartTime of 600 it starts at 610, and
            // with 900 it starts at 900.
            Game1.timeOfDay = Math.Max(610, config.WorkStartTime);
            SetDeterministicSunnyWeather(farm);
            Game1.player.mailReceived.Add("ccPantry");
            farm.greenhouseUnlocked.Value = true;
            GivePlayerValidationEquipment();

            // The Grower zone is stored as the greenhouse's "x,y" tile, while the field zone holds
            // the serialized points of the field fixtures.
            lodge.modData["garnovex.HomesteadFarmhands/FieldZone"] = FarmhandData.SerializePoints(fieldTiles);
            lodge.modData[FarmhandData.RoleZoneKey("Grower")] =
                $"{greenhouse.tileX.Value},{greenhouse.tileY.Value}";
            lodge.modData["garnovex.HomesteadFarmhands/PayrollBalance"] = config.MaximumPayrollBank.ToString();

            // Every worker role is marked hired and given a "Test " name and the catalog
            // appearance for that role.
            foreach (string role in FarmhandData.WorkerRoles)
            {
                lodge.modData[FarmhandData.HiredKey(role)] = "true";
                lodge.modData[FarmhandData.NameKey(role)] = "Test " + role;
                lodge.modData[FarmhandData.AppearanceKey(role)] =
                    FarmhandAppearanceCatalog.GetForRole(role).Id;
            }

            // StartDay on the roster and work services runs only after every hire, name, zone and
            // payroll key has been written.
            farm.modData[ScenarioKey] = ScenarioVersion;
            roster.StartDay();
            work.StartDay();
            supportWork.StartDay();
            runtime.SetSpeed(10);
            // The phase and phaseTicks are set together, so the phase timer starts from zero for
            // the seed-wait check.
            farm.modData[PhaseKey] = "waiting-for-seeds";
            phaseTicks = 0;
            progressMessage =
                "Farmhands phase: waiting-for-seeds; waiting for the greenhouse worker to report its "
                + "intentional missing-seed pause while outdoor empty soil stays excluded.";

            Point porch = GetFarmhousePorch(farm);
            // When the host is already on the farm it is moved to the porch and events are
            // checked, unless an event is already running. Otherwise setupPendingAfterWarp is
            // raised and a warp is issued instead.
            if (Game1.currentLocation == farm)
            {
                Game1.player.setTileLocation(porch.ToVector2());
                if (!Game1.eventUp && farm.currentEvent == null)
                    farm.checkForEvents();
            }
            else
            {
                setupPendingAfterWarp = true;
                monitor.Log(
                    "Warping to the host's Homestead farmhouse porch after completing the Farmhands "
                    + "fixture and progression setup.",
                    LogLevel.Info);
                Game1.warpFarmer(
                    farm.NameOrUniqueName,
                    porch.X,
                    porch.Y,
                    false);
            }

            monitor.Log(
                $"[PASS] Farmhands integration scenario created on {farm.NameOrUniqueName} on "
                + "Spring 1, Year 2 at 10x worker speed.",
                LogLevel.Info);
            monitor.Log(
                setupPendingAfterWarp
                    ? $"Sending {Game1.player.Name} to the Homestead farmhouse porch ({porch.X}, {porch.Y}) "
                        + "after bootstrap."
                    : $"Left {Game1.player.Name} at the Homestead farmhouse porch ({porch.X}, {porch.Y}) while "
                        + "the Farmhands scenario runs.",
                LogLevel.Info);
            monitor.Log(
                "The compact Aquarium contains eight stocked fish tanks. Run 'farmhands_test aquarium' at any "
                    + "time to warp inside and inspect them.",
                LogLevel.Info);
            monitor.Log(
                "Phase 1 intentionally has hoes, watering cans, and fertilizer but no crop seeds or fruit-tree "
                    + "saplings. After the morning fixtures pass, the suite will advance the clock, create new "
                    + "mid-day work, and verify hourly reactivation before printing its final report.",
                LogLevel.Info);
            monitor.Log(
                "Use farmhands_test status at any time. farmhands_test restock and verify remain available for "
                    + "manual control.",
                LogLevel.Info);
            monitor.Log(
                "Added a Prismatic Pickaxe, Prismatic Axe, Farm Mover, and equipped Iridium Rod to the host "
                    + "inventory for manual validation.",
                LogLevel.Info);
            Game1.addHUDMessage(new HUDMessage(
                "Farmhands test running; watch the SMAPI console for results.", HUDMessage.newQuest_type));
        }

        private void StockAquariumFixtures(Building aquarium)
        {
            // Exactly eight tanks are required, which keeps every tanks[index] lookup below within
            // range of the fixtures array.
            IReadOnlyList<Object> tanks = AquariumManager.GetTanks(aquarium);
            if (tanks.Count != 8)
                throw new InvalidOperationException(
                    $"The test Aquarium created {tanks.Count} tanks instead of eight.");

            // Slot order follows the new building's four-by-two internal tank layout. Each handled tank
            // has a different species and visually distinguishable growth state. Preserve the deterministic
            // age range at 100 percent feeding. Slot eight remains the unmanaged decorative control.
            (string FishId, int Age, int Mood, bool Unmanaged)[] fixtures =
            {
                ("698", 3, 0, false),   // Handled Herring in Water: starting childhood signal.
                ("162", 1, 0, false),   // Handled Midnight Squid in Night Market: age barely increased.
                ("795", 3, 3, false),   // Handled Spook Fish in Crimson: full-growth weight.
                ("155", 5, 5, false),   // Handled Lingcod in Gold: mature transition body on third mood tier.
                ("800", 7, 7, true),    // Decorative Lava Crab in Lava: never fed or counted.
                ("161", 3, 3, false),   // Handled Void Salmon in Black: red ghost silhouette.
                ("836", 5, 5, false),   // Handled Stingray in Sapphire: third-tier restlessness sprite.
                ("798", 7, 7, false),   // Handled Midnight Carp in Copper: deterministic cuteness maximum.
            };
            for (int index = 1; index < fixtures.Length; index++)
            {
                var fixture = fixtures[index];
                // The tank at a given index gets the species, age, mood and unmanaged flag of the
                // fixture entry at that same index.
                aquariums.ConfigureFixtureTank(
                    tanks[index],
                    fixture.FishId,
                    fixture.Age,
                    fixture.Mood,
                    fixture.Unmanaged);
            }
        }

        private void WarpToAquarium()
        {
            // Item1 of GetScenario is the farm, and the first Aquarium building on it is used.
            Building aquarium = GetScenario().Item1.buildings.FirstOrDefault(AquariumManager.IsAquarium)
                ?? throw new InvalidOperationException("The Farmhands test Aquarium is missing.");
            // The interior is ensured before GetIndoors is read; a null interior still throws.
            aquariums.EnsureInterior(aquarium);
            GameLocation interior = aquarium.GetIndoors()
                ?? throw new InvalidOperationException("The Farmhands test Aquarium has no interior.");
            monitor.Log("Aquarium tanks: " + AquariumManager.DescribeTanks(aquarium), LogLevel.Info);
            Game1.warpFarmer(interior.NameOrUniqueName, 10, 10, 0, true);
            Game1.addHUDMessage(new HUDMessage(
                "Warped inside the stocked test Aquarium.", HUDMessage.newQuest_type));
        }

        private static void CleanupPartialBootstrap(Farm farm)
        {
            // Global locations and every building interior are merged, with nulls and duplicates
            // dropped. The result is materialized into a list first, so it doesn't change while it
            // is being iterated.
            foreach (GameLocation location in Game1.locations.Concat(farm.buildings.Select(building => building.GetIndoors())).Where(location => location != null).Distinct().ToList())
            {
                // Fixture-tagged objects are removed from any location, while ChestRole-tagged
                // objects are removed only from the farm itself. The keys are copied into an array
                // before removal, so the dictionary isn't changed while it is still being
                // enumerated.
                foreach (Vector2 position in location.Objects.Pairs
                    .Where(pair => pair.Value.modData.ContainsKey(FixtureKey)
                        || (location == farm && pair.Value.modData.ContainsKey("garnovex.HomesteadFarmhands/ChestRole")))
                    .Select(pair => pair.Key).ToArray())
                    location.Objects.Remove(position);
                foreach (Vector2 position in location.terrainFeatures.Pairs
                    .Where(pair => pair.Value.modData.ContainsKey(FixtureKey))
                    .Select(pair => pair.Key).ToArray())
                    location.terrainFeatures.Remove(position);
            }
            // Only buildings carrying FixtureKey are removed, such as the Aquarium tagged in
            // Bootstrap; untagged buildings stay.
            foreach (Building building in farm.buildings
                .Where(building => building.modData.ContainsKey(FixtureKey)).ToArray())
                farm.buildings.Remove(building);
            // Every scenario expectation key sharing the ExpectedKey prefix is removed, along with
            // the scenario and phase markers, using ordinal matching.
            foreach (string key in farm.modData.Keys
                .Where(key => key.StartsWith(ExpectedKey, StringComparison.Ordinal)
                    || key == ScenarioKey || key == PhaseKey).ToArray())
                farm.modData.Remove(key);
        }

        private void Restock()
        {
            (Farm farm, Building lodge) = GetScenario();
            Chest supply = buildings.GetRoleChest(lodge, "Supply")
                ?? throw new InvalidOperationException("The test SUPPLIES chest is missing.");
            AddItem(supply, "(O)472", 40);
            AddItem(supply, "(O)628", 4);
            AddItem(supply, "(O)368", 20);
            // Restocking switches the phase to "running" and restarts phaseTicks, so the wait is
            // measured from the restock.
            farm.modData[PhaseKey] = "running";
            phaseTicks = 0;
            monitor.Log(
                "[PASS] Added 40 parsnip seeds, 4 apricot saplings, and fertilizer. Waiting workers "
                    + "will discover the restock automatically.",
                LogLevel.Info);
            // An immediate work check runs, and its returned text is logged, instead of waiting
            // for the next scheduled scan.
            monitor.Log(work.CheckNow(farm, lodge), LogLevel.Info);
            Game1.addHUDMessage(new HUDMessage(
                "Farmhands test restocked; workers are resuming.", HUDMessage.newQuest_type));
        }

        private void Verify()
        {
            (Farm farm, Building lodge) = GetScenario();
            (int morningPassed, List<string> morningFailures) = Evaluate(farm, lodge);

            foreach (string failure in morningFailures)
                monitor.Log("[FAIL] " + failure, LogLevel.Error);
            LogStatus();
            // A run with no failures logs at Info and shows a quest HUD message; any failure
            // switches both to warning and error.
            LogLevel level = morningFailures.Count == 0 ? LogLevel.Info : LogLevel.Warn;
            monitor.Log(
                $"Farmhands integration result: {morningPassed} passed, {morningFailures.Count} failed. "
                    + "A failure can also mean the worker is still traveling; run verify again after "
                    + "farmhands_status shows idle.",
                level);
            Game1.addHUDMessage(new HUDMessage(
                $"Farmhands test: {morningPassed} passed, {morningFailures.Count} failed.",
                morningFailures.Count == 0 ? HUDMessage.newQuest_type : HUDMessage.error_type));
        }

        private void BeginMiddayWave(Farm farm, Building lodge)
        {
            int start = SupportRecheckLogic.GetMinuteOfDay(Game1.timeOfDay);
            int end = SupportRecheckLogic.GetMinuteOfDay(config.WorkEndTime);
            // The target is two hours after now, clamped to 30 minutes before the workday ends. In
            // minutes: start 600 and end 900 give 720; start 600 and end 660 give 630; start 600
            // and end 620 give 590, which is not after start, so it throws.
            int target = start + 120;
            if (target >= end)
                target = end - 30;
            if (target <= start)
                throw new InvalidOperationException(
                    "The configured workday doesn't leave enough time for the integration suite's "
                        + "mid-day reactivation phase.");

            // The morning pass count is read before the route-observation markers are cleared and
            // the mid-day fixtures are armed.
            int morningPassed = EvaluateMorning(farm, lodge).Item1;
            farm.modData.Remove(RancherRouteObservedKey);
            farm.modData.Remove(CrabberRouteObservedKey);
            farm.modData.Remove(CrabberSplitObservedKey);
            ArmMiddayFixtures(farm, lodge);

            int beforeTime = Game1.timeOfDay;
            Game1.timeOfDay = SupportRecheckLogic.GetTimeOfDay(target);
            // The game time interval is reset together with the clock jump, so the next tick
            // starts a fresh interval at the new time.
            Game1.gameTimeInterval = 0;
            // The triggered flag, the "midday-running" phase and the reset phaseTicks are written
            // together, so later checks see one consistent mid-day state.
            farm.modData[MiddayTriggeredKey] = "true";
            farm.modData[PhaseKey] = "midday-running";
            phaseTicks = 0;

            monitor.Log(
                $"[PASS] All {morningPassed} morning assertions passed. Advanced time from "
                    + $"{beforeTime} to {Game1.timeOfDay} and created new mid-day work after the first "
                    + "routes completed.",
                LogLevel.Info);
            monitor.Log(
                "Waiting for hourly rescans to collect a new truffle, debris, tapper/machine/fruit/pond "
                    + "outputs, crab-pot catches, and newly mature field and greenhouse crops.",
                LogLevel.Info);
            Game1.addHUDMessage(new HUDMessage(
                "Morning tests passed; mid-day work spawned and time advanced.", HUDMessage.newQuest_type));
        }
    }
}
