/*
 * Manages hired workers on worker houses, keeping all their state in each building's modData:
 * hiring, dismissal, payroll deposits and daily wage collection. Day start and save load run the
 * same three steps per worker house, in order: legacy migration, appearance normalization, then
 * payroll reconciliation, so that migrated slots get appearances and are paid. Payroll state is a
 * shared balance, a payroll date and a per-role paid-date key. EnsureCurrentDayPayroll clears
 * stale paid marks, then TryPayRoleForToday deducts one wage per unpaid hired role. Save
 * initialization also runs a one-time per-farm tree cleanup.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.TerrainFeatures;

namespace HomesteadFarmhands;

internal sealed class FarmhandRoster
{
	private readonly ModConfig config;
	private readonly BuildingManager buildings;
	private readonly IMonitor monitor;

	public FarmhandRoster( ModConfig config, BuildingManager buildings, IMonitor monitor )
	{
		this.config = config;
		this.buildings = buildings;
		this.monitor = monitor;
	}

	/// <summary>
	/// Only the main player mutates worker state, so other players skip this entirely.
	/// </summary>
	public void StartDay()
	{
		if ( !Context.IsMainPlayer )
		{
			return;
		}

		foreach ( var (_, building) in buildings.GetWorkerHouses() )
		{
			MigrateLegacyWorkers( building );
			NormalizeAppearances( building );
			EnsureCurrentDayPayroll( building );
		}
	}

	public void InitializeSave()
	{
		if ( !Context.IsMainPlayer )
		{
			return;
		}

		foreach ( var (_, building) in buildings.GetWorkerHouses() )
		{
			MigrateLegacyWorkers( building );
			NormalizeAppearances( building );
			EnsureCurrentDayPayroll( building );
		}

		foreach ( var farm in Game1.locations.OfType<Farm>() )
		{
			// The cleanup flag makes removal of the sapling mark run once per farm;
			// ShouldClearLegacyProtection decides per tree from its stored value, which is null
			// when absent.
			if ( !farm.modData.ContainsKey( "garnovex.HomesteadFarmhands/ManualSaplingCleanupV4" ) )
			{
				foreach ( var (_, terrainFeature) in farm.terrainFeatures.Pairs )
				{
					if ( terrainFeature is Tree tree &&
						GardenerTreeLogic.ShouldClearLegacyProtection(
							tree.modData.GetValueOrDefault( "garnovex.HomesteadFarmhands/ManualSapling" ) ) )
					{
						tree.modData.Remove( "garnovex.HomesteadFarmhands/ManualSapling" );
					}
				}

				farm.modData["garnovex.HomesteadFarmhands/ManualSaplingCleanupV4"] = "true";
			}

			// This flag is written on every pass, whether or not the cleanup above ran.
			farm.modData["garnovex.HomesteadFarmhands/ManualSaplingMigrationV3"] = "true";
		}
	}

	public void ReconcileCurrentDayPayroll()
	{
		if ( !Context.IsMainPlayer || !Context.IsWorldReady )
		{
			return;
		}

		foreach ( var (_, building) in buildings.GetWorkerHouses() )
		{
			EnsureCurrentDayPayroll( building );
		}
	}

	/// <summary>
	/// Single-building variant; buildings that are not worker houses are ignored.
	/// </summary>
	public void ReconcileCurrentDayPayroll( Building building )
	{
		if ( Context.IsMainPlayer && Context.IsWorldReady && FarmhandData.IsWorkerHouse( building ) )
		{
			EnsureCurrentDayPayroll( building );
		}
	}

	public string Hire( Building building, string role )
	{
		if ( !FarmhandData.WorkerSlots.Contains( role, StringComparer.Ordinal ) )
		{
			return "Unknown worker position.";
		}

		if ( FarmhandData.IsHired( building, role ) )
		{
			return $"The {role.ToLowerInvariant()} position is already filled by {FarmhandData.GetWorkerName( building, role )}.";
		}

		// Names already held by any slot in this building, compared case-insensitively, with
		// absent names skipped. If the whole pool is taken, for example pool {A, B} with both in
		// use, the pick falls back to the full pool and a duplicate is allowed.
		var usedNames = FarmhandData.WorkerSlots
			.Select( other => building.modData.GetValueOrDefault( FarmhandData.NameKey( other ) ) )
			.Where( value => value is not null )
			.Cast<string>()
			.ToHashSet( StringComparer.OrdinalIgnoreCase );
		var availableNames = config.NamePool.Where( name => !usedNames.Contains( name ) ).ToArray();
		var namePool = availableNames.Length > 0 ? availableNames : config.NamePool;
		var name = namePool[Game1.random.Next( namePool.Length )];

		building.modData[FarmhandData.HiredKey( role )] = "true";
		building.modData[FarmhandData.NameKey( role )] = name;
		building.modData[FarmhandData.AppearanceKey( role )] = FarmhandAppearanceCatalog.GetForWorker( role ).Id;
		building.modData[FarmhandData.RoleReportKey( role )] = "No work completed yet today.";
		// The hire stands even when payment fails: the worker stays hired but unpaid, and a
		// shortage issue is recorded for the role.
		if ( !TryPayRoleForToday( building, role ) )
		{
			return $"{name} was hired. Deposit at least {config.DailyWagePerFarmhand:N0}g to start today's shift.";
		}

		return $"{name} was hired and paid {config.DailyWagePerFarmhand:N0}g for today's shift.";
	}

	public string Dismiss( Building building, string role )
	{
		// The name is read before the keys go; the name, appearance and report keys are left in
		// place.
		var name = FarmhandData.GetWorkerName( building, role );
		building.modData.Remove( FarmhandData.HiredKey( role ) );
		building.modData.Remove( FarmhandData.PaidKey( role ) );
		building.modData.Remove( FarmhandData.RoleTargetKey( role ) );
		building.modData.Remove( FarmhandData.RolePhaseKey( role ) );
		building.modData.Remove( FarmhandData.AssignedCapabilityKey( role ) );
		return $"{name}'s employment has ended.";
	}

	public int Deposit( Building building, Farmer player, int requested )
	{
		var balance = FarmhandData.GetPayrollBalance( building );
		// The amount is capped by the request, the player's money and the bank's remaining room.
		// Example: request 1000, money 600, maximum 2000, balance 1800 gives min(1000, 600, 200) =
		// 200. A non-positive result changes nothing.
		var amount = Math.Min( Math.Min( requested, player.Money ), config.MaximumPayrollBank - balance );
		if ( amount <= 0 )
		{
			return 0;
		}

		player.Money -= amount;
		building.modData["garnovex.HomesteadFarmhands/PayrollBalance"] = (balance + amount).ToString();
		// Reconciling right after a deposit pays any hired worker who was waiting on funds.
		EnsureCurrentDayPayroll( building );
		return amount;
	}

	private void MigrateLegacyWorkers( Building building )
	{
		// Runs only while no current slot is hired, so it has no effect once migration has filled
		// a slot.
		if ( FarmhandData.WorkerSlots.Any( slot => FarmhandData.IsHired( building, slot ) ) )
		{
			return;
		}

		var legacyRoles = FarmhandData.LegacyRoles
			.Where( role => FarmhandData.IsHired( building, role ) )
			.ToList();
		// A contract year with no legacy hires stands for a single legacy "Farmer".
		if ( legacyRoles.Count == 0 && building.modData.ContainsKey( "garnovex.HomesteadFarmhands/ContractYear" ) )
		{
			legacyRoles.Add( "Farmer" );
		}

		// Legacy roles map in order onto WorkerSlots, up to MaximumWorkersPerLodge. Roles past
		// that limit are dropped, since the legacy keys are removed below. Missing names come from
		// the pool by index modulo its length.
		for ( var index = 0; index < Math.Min( config.MaximumWorkersPerLodge, legacyRoles.Count ); index++ )
		{
			var slot = FarmhandData.WorkerSlots[index];
			var role = legacyRoles[index];
			building.modData[FarmhandData.HiredKey( slot )] = "true";
			building.modData[FarmhandData.NameKey( slot )] =
				building.modData.GetValueOrDefault( FarmhandData.NameKey( role ) )
				?? config.NamePool[index % config.NamePool.Length];
			building.modData[FarmhandData.AppearanceKey( slot )] =
				FarmhandAppearanceCatalog.GetForWorker( slot ).Id;
		}

		foreach ( var role in FarmhandData.LegacyRoles )
		{
			building.modData.Remove( FarmhandData.HiredKey( role ) );
			building.modData.Remove( FarmhandData.PaidKey( role ) );
		}

		building.modData.Remove( "garnovex.HomesteadFarmhands/ContractYear" );
		building.modData.Remove( "garnovex.HomesteadFarmhands/ContractSeason" );
	}

	/// <summary>
	/// Re-applies the catalog appearance to each hired slot on every run.
	/// </summary>
	private static void NormalizeAppearances( Building building )
	{
		foreach ( var role in FarmhandData.WorkerSlots )
		{
			if ( FarmhandData.IsHired( building, role ) )
			{
				building.modData[FarmhandData.AppearanceKey( role )] =
					FarmhandAppearanceCatalog.GetForWorker( role ).Id;
			}
		}
	}

	private void EnsureCurrentDayPayroll( Building building )
	{
		var today = FarmhandData.GetDateKey();
		// On a new date, every paid mark is cleared before paying, so each worker is charged once
		// per day.
		if ( !string.Equals(
			building.modData.GetValueOrDefault( "garnovex.HomesteadFarmhands/PayrollDate" ),
			today,
			StringComparison.Ordinal ) )
		{
			foreach ( var role in FarmhandData.WorkerSlots )
			{
				building.modData.Remove( FarmhandData.PaidKey( role ) );
			}
			building.modData["garnovex.HomesteadFarmhands/PayrollDate"] = today;
		}

		// The before and after balances are used only for the log message.
		var before = FarmhandData.GetPayrollBalance( building );
		var paid = 0;
		foreach ( var role in FarmhandData.WorkerSlots )
		{
			if ( !PayrollLogic.NeedsPayment(
				FarmhandData.IsHired( building, role ),
				building.modData.GetValueOrDefault( FarmhandData.PaidKey( role ) ) ?? "",
				today ) )
			{
				continue;
			}
			paid += TryPayRoleForToday( building, role ) ? 1 : 0;
		}

		if ( paid > 0 )
		{
			var after = FarmhandData.GetPayrollBalance( building );
			monitor.Log(
				$"Reconciled {today} payroll for {paid} worker{( paid == 1 ? "" : "s" )} " +
					$"at {FarmhandData.GetBuildingKey( building )}: {before:N0}g -> {after:N0}g.",
				LogLevel.Info );
		}
	}

	private bool TryPayRoleForToday( Building building, string role )
	{
		if ( !FarmhandData.IsHired( building, role ) )
		{
			return false;
		}

		var today = FarmhandData.GetDateKey();
		// A worker already paid today counts as success and is not charged again.
		if ( !PayrollLogic.NeedsPayment(
			true,
			building.modData.GetValueOrDefault( FarmhandData.PaidKey( role ) ) ?? "",
			today ) )
		{
			return true;
		}

		var wage = config.DailyWagePerFarmhand;
		// On a shortfall the balance is left untouched and an issue message is stored. On success
		// the remaining balance and today's paid date are written and any issue is cleared.
		if ( !PayrollLogic.TryPayOne( FarmhandData.GetPayrollBalance( building ), wage, out var remaining ) )
		{
			building.modData[FarmhandData.RoleIssueKey( role )] =
				$"Payroll is short; {wage:N0}g is required for today's shift.";
			return false;
		}
		building.modData["garnovex.HomesteadFarmhands/PayrollBalance"] = remaining.ToString();
		building.modData[FarmhandData.PaidKey( role )] = today;
		building.modData.Remove( FarmhandData.RoleIssueKey( role ) );
		return true;
	}
}
