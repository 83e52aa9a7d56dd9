/*
 * Patches the game's lightning update and farm strike handling so that homestead farms get their
 * own lightning rolls and effects. The update prefix may open a solo-mode progression scope, which
 * the finalizer disposes even if the update throws. On the main player only, the postfix then runs
 * a separate pass for each homestead that solo mode lets progress. The strike prefix drops strikes
 * on held-back locations and shows homestead effects only to a viewer standing there.
 */
using System;
using System.Linq;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.TerrainFeatures;
using Object = StardewValley.Object;

namespace QuantumFarm
{
	/// <summary>
	/// Routes vanilla lightning so a temporary host session cannot alter, read, or fabricate an
	/// absent host's world through `Game1.getFarm()`.
	/// </summary>
	internal static class HomesteadLightningPatcher
	{
		private static HomesteadManager homesteadManager;
		private static HostSoloModeManager hostSoloMode;

		public static void ApplyPatches(Harmony harmony, HomesteadManager homesteads, HostSoloModeManager soloMode = null)
		{
			homesteadManager = homesteads;
			// soloMode may be null. Every use is null-conditional, and the postfix then treats
			// each homestead as progressing.
			hostSoloMode = soloMode;
			harmony.Patch(
				original: AccessTools.Method(typeof(Utility), nameof(Utility.performLightningUpdate), new Type[] { typeof(int) }),
				prefix: new HarmonyMethod(typeof(HomesteadLightningPatcher), nameof(Utility_PerformLightningUpdate_Prefix)),
				postfix: new HarmonyMethod(typeof(HomesteadLightningPatcher), nameof(Utility_PerformLightningUpdate_Postfix)),
				finalizer: new HarmonyMethod(typeof(HomesteadLightningPatcher), nameof(Utility_PerformLightningUpdate_Finalizer)));

			harmony.Patch(
				original: AccessTools.Method(typeof(Farm), nameof(Farm.doLightningStrike)),
				prefix: new HarmonyMethod(typeof(HomesteadLightningPatcher), nameof(Farm_DoLightningStrike_Prefix)));
		}

		private static bool Utility_PerformLightningUpdate_Prefix(ref IDisposable __state)
		{
			// With no solo manager the state stays null, and the finalizer then has nothing to
			// dispose.
			__state = hostSoloMode?.BeginLocationProgression(Game1.getFarm());
			return true;
		}

		private static void Utility_PerformLightningUpdate_Postfix(int time_of_day)
		{
			if (!Context.IsMainPlayer || Game1.locations == null || homesteadManager == null)
				return;

			foreach (Farm farm in Game1.locations
				.OfType<Farm>()
				.Where(homesteadManager.IsHomestead)
				.Where(location => hostSoloMode?.ShouldProgressLocation(location) ?? true))
			{
				PerformLightningUpdate(farm, time_of_day, homesteadManager.GetHomesteadIndex(farm));
			}
		}

		private static Exception Utility_PerformLightningUpdate_Finalizer(Exception __exception, IDisposable __state)
		{
			__state?.Dispose();
			return __exception;
		}

		private static void PerformLightningUpdate(Farm farm, int timeOfDay, int homesteadIndex)
		{
			// Seeding with the game ID, days played, time and homestead index gives each homestead
			// its own repeatable roll for a given time of day.
			Random random = Utility.CreateRandom(
				Game1.uniqueIDForThisGame,
				Game1.stats.DaysPlayed,
				timeOfDay,
				homesteadIndex);
			double luck = Game1.player.team.AverageDailyLuck() + (Game1.player.team.AverageLuckLevel() / 100.0);
			// For example, with 0.02 daily luck and an average luck level of 3, the strike chance
			// is 0.125 + 0.02 + 0.03 = 0.175.
			if (random.NextDouble() < 0.125 + luck)
			{
				var lightning = new Farm.LightningStrikeEvent { bigFlash = true };
				System.Collections.Generic.List<Vector2> lightningRods = farm.objects.Pairs
					.Where(pair => pair.Value.QualifiedItemId == ItemRegistry.type_bigCraftable + "9")
					.Select(pair => pair.Key)
					.ToList();

				// Up to two random rods are tried, possibly the same one twice. The first empty
				// rod gets an item, and the method returns after firing, so no terrain is hit.
				for (int i = 0; i < 2 && lightningRods.Count != 0; i++)
				{
					Vector2 lightningRodTile = lightningRods[random.Next(lightningRods.Count)];
					Object lightningRod = farm.objects[lightningRodTile];
					if (lightningRod.heldObject.Value == null)
					{
						lightningRod.heldObject.Value = ItemRegistry.Create<Object>(ItemRegistry.type_object + "787");
						lightningRod.minutesUntilReady.Value = Utility.CalculateMinutesUntilMorning(Game1.timeOfDay);
						lightningRod.shakeTimer = 1000;
						lightning.createBolt = true;
						lightning.boltPosition = (lightningRodTile * Game1.tileSize) + new Vector2(32f, 0f);
						farm.lightningStrikeEvent.Fire(lightning);
						return;
					}
				}

				// Higher luck lowers the chance of hitting terrain. With luck 0.05 the chance is
				// 0.20.
				if (random.NextDouble() < 0.25 - luck
					&& Utility.TryGetRandom(farm.terrainFeatures, out Vector2 tile, out TerrainFeature feature, random))
				{
					try
					{
						switch (feature)
						{
							case FruitTree tree:
								tree.struckByLightningCountdown.Value = 4;
								tree.shake(tile, doEvenIfStillShaking: true);
								lightning.createBolt = true;
								lightning.boltPosition = (tile * Game1.tileSize) + new Vector2(32f, -128f);
								break;
							default:
								// The crop's state is read before the tool action so that a crop
								// killed by the strike can be detected afterwards.
								var cropBefore = (feature as HoeDirt)?.crop;
								bool cropAlive = cropBefore is not null && !cropBefore.dead.Value;
								// A true result removes the feature from the farm and flags the
								// strike as having destroyed terrain.
								if (feature.performToolAction(null, 50, tile))
								{
									lightning.destroyedTerrainFeature = true;
									lightning.createBolt = true;
									farm.terrainFeatures.Remove(tile);
									lightning.boltPosition = (tile * Game1.tileSize) + new Vector2(32f, -128f);
								}

								// A living crop killed by the strike moves the bolt down to the
								// tile itself, instead of 128 pixels above it.
								if (cropAlive && cropBefore.dead.Value)
								{
									lightning.createBolt = true;
									lightning.boltPosition = (tile * Game1.tileSize) + new Vector2(32f, 0f);
								}
								break;
						}
					}
					catch (Exception)
					{
					}
				}

				farm.lightningStrikeEvent.Fire(lightning);
			}
			else if (random.NextDouble() < 0.1)
			{
				farm.lightningStrikeEvent.Fire(new Farm.LightningStrikeEvent { smallFlash = true });
			}
		}

		private static bool Farm_DoLightningStrike_Prefix(Farm __instance, Farm.LightningStrikeEvent lightning)
		{
			// Returning false skips the game's own strike handling.
			if (hostSoloMode?.IsActive == true && !hostSoloMode.ShouldProgressLocation(__instance))
				return false;

			if (homesteadManager?.IsHomestead(__instance) != true)
				return true;

			// Homestead effects are shown only to a player currently in that farm. Anywhere else
			// the strike is dropped.
			if (!ReferenceEquals(Game1.currentLocation, __instance))
				return false;

			if (lightning.smallFlash)
			{
				if (__instance.IsOutdoors
					&& !Game1.newDay
					&& __instance.IsLightningHere())
				{
					Game1.flashAlpha = (float)(0.5 + Game1.random.NextDouble());
					if (Game1.random.Next(2) == 0)
						DelayedAction.screenFlashAfterDelay((float)(0.3 + Game1.random.NextDouble()), Game1.random.Next(500, 1000));

					DelayedAction.playSoundAfterDelay("thunder_small", Game1.random.Next(500, 1500));
				}
			}
			else if (lightning.bigFlash
				&& __instance.IsOutdoors
				&& __instance.IsLightningHere()
				&& !Game1.newDay)
			{
				Game1.flashAlpha = (float)(0.5 + Game1.random.NextDouble());
				Game1.playSound("thunder");
			}

			if (lightning.createBolt)
			{
				if (lightning.destroyedTerrainFeature)
				{
					__instance.temporarySprites.Add(new TemporaryAnimatedSprite(
						362,
						75f,
						6,
						1,
						lightning.boltPosition,
						flicker: false,
						flipped: false));
				}

				Utility.drawLightningBolt(lightning.boltPosition, __instance);
			}

			// Homestead strikes are handled entirely here, and the game's own handler is always
			// skipped.
			return false;
		}
	}
}
