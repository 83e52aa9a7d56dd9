/*
 * Holds the building, role and stored-data keys, plus helpers that read a lodge building's modData
 * for hiring, pay and names. Every key is built from Prefix, and per-role keys come from the key
 * methods so that readers and writers agree on one string. The Farmer role reuses the older
 * single-worker keys, while the other roles get role-suffixed paths. The date, building and
 * coordinate helpers produce the strings stored under these keys and parse them back.
 */
namespace HomesteadFarmhands;

using System.Collections.Generic;
using System;
using System.Linq;
using StardewValley;
using StardewValley.Buildings;

internal static class FarmhandData
{
    public const string BuildingId = "garnovex.HomesteadFarmhands_WorkerLodge";
    /// <summary>
    /// Prefix ends with a slash, so every derived key reads as Prefix plus a path such as
    /// Hired/Rancher.
    /// </summary>
    public const string Prefix = "garnovex.HomesteadFarmhands/";

    /// <summary>
    /// These keys are not under Prefix, and of them only QuantumHomesteadKey is read here, by
    /// IsHomestead.
    /// </summary>
    public const string QuantumOwnerKey = "dortatro.QuantumFarm/OwnerId";
    public const string QuantumHomesteadKey = "dortatro.QuantumFarm/IsHomestead";
    public const string QuantumMainFarmPlotKey = "dortatro.QuantumFarm/MainFarmPlotAssignment";

    public const string RoleKey = Prefix + "ChestRole";
    public const string StationIdKey = Prefix + "StationId";
    public const string GuideSeenKey = Prefix + "InteriorGuideSeen";

    public const string SupplyRole = "Supply";
    public const string HarvestRole = "Harvest";
    public const string LedgerRole = "Ledger";

    public const string ContractYearKey = Prefix + "ContractYear";
    public const string ContractSeasonKey = Prefix + "ContractSeason";
    public const string HiredByKey = Prefix + "HiredBy";
    public const string ZoneKey = Prefix + "FieldZone";
    public const string WorkerTargetKey = Prefix + "WorkerTarget";
    public const string WorkerPhaseKey = Prefix + "WorkerPhase";
    public const string WorkerHeldItemKey = Prefix + "WorkerHeldItem";
    public const string CarriedItemKey = Prefix + "CarriedItem";
    public const string CarriedStackKey = Prefix + "CarriedStack";
    public const string CarriedQualityKey = Prefix + "CarriedQuality";
    public const string CarriedItemsKey = Prefix + "CarriedItems";
    public const string ReportDateKey = Prefix + "ReportDate";
    public const string ReportKey = Prefix + "Report";
    public const string LastIssueKey = Prefix + "LastIssue";
    public const string PayrollBalanceKey = Prefix + "PayrollBalance";
    public const string PayrollDateKey = Prefix + "PayrollDate";
    public const string ManualSaplingKey = Prefix + "ManualSapling";
    public const string ManualSaplingMigrationKey =
        Prefix + "ManualSaplingMigrationV3";
    public const string ManualSaplingCleanupKey =
        Prefix + "ManualSaplingCleanupV4";
    public const string InteriorFurnishedKey = Prefix + "InteriorFurnishedV2";
    public const string HarvestPlayerStoreKey =
        Prefix + "HarvestPlayerStore";

    // Farmer, Rancher, Grower, Gardener, and Crabber form the roster.
    public static readonly string[] LegacyRoles =
    {
        "Farmer",
        "Rancher",
        "Grower",
        "Gardener",
        "Crabber",
    };

    // Former generic worker identities, kept as migration slots;
    // Worker1 maps to the Farmer.
    public static readonly string[] WorkerSlots =
        { "Worker1", "Worker2", "Worker3", "Worker4" };

    /// <summary>
    /// This is the same array instance as LegacyRoles, not a copy, so a change to one shows in the
    /// other.
    /// </summary>
    public static readonly string[] WorkerRoles = LegacyRoles;

    /// <summary>
    /// Per-role keys append the role as a path segment; for example, HiredKey("Rancher") is Prefix
    /// + "Hired/Rancher".
    /// </summary>
    public static string HiredKey(string role) => Prefix + "Hired/" + role;
    public static string PaidKey(string role) => Prefix + "Paid/" + role;
    public static string NameKey(string role) => Prefix + "Name/" + role;
    public static string AppearanceKey(string role) => Prefix + "Appearance/" + role;
    /// <summary>
    /// The Farmer keeps the unsuffixed single-worker key, so RoleTargetKey("Farmer") is
    /// WorkerTargetKey while "Grower" gives Prefix + "Target/Grower". The phase, report, issue and
    /// zone keys follow the same rule.
    /// </summary>
    public static string RoleTargetKey(string role) =>
        role == "Farmer" ? WorkerTargetKey : Prefix + "Target/" + role;
    public static string RoleStartKey(string role) => Prefix + "Start/" + role;
    public static string RoleLocationKey(string role) => Prefix + "Location/" + role;
    public static string RolePhaseKey(string role) =>
        role == "Farmer" ? WorkerPhaseKey : Prefix + "Phase/" + role;
    public static string RoleReportKey(string role) =>
        role == "Farmer" ? ReportKey : Prefix + "Report/" + role;
    public static string RoleIssueKey(string role) =>
        role == "Farmer" ? LastIssueKey : Prefix + "Issue/" + role;
    public static string RoleZoneKey(string role) =>
        role == "Farmer" ? ZoneKey : Prefix + "Zone/" + role;
    public static string RoleFacingKey(string role) => Prefix + "Facing/" + role;
    public static string RoleCarriedItemsKey(string role) =>
        Prefix + "CarriedItems/" + role;
    /// <summary>
    /// Keyed by worker slot id rather than by role.
    /// </summary>
    public static string AssignedCapabilityKey(string worker) =>
        Prefix + "AssignedCapability/" + worker;
    public static string WorkTicksKey(string worker) =>
        Prefix + "WorkTicks/" + worker;
    public static string WorkerReportKey(string worker) =>
        Prefix + "WorkerReport/" + worker;

    /// <summary>
    /// Only the value "true", in any case, counts as hired; a missing key or any other text means
    /// not hired.
    /// </summary>
    public static bool IsHired(Building building, string role) =>
        string.Equals(
            building.modData.GetValueOrDefault(HiredKey(role)),
            "true",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Paid means the stored date equals today's GetDateKey exactly, so a payment made yesterday
    /// reads false, and an unhired role is never paid.
    /// </summary>
    public static bool IsPaidToday(Building building, string role) =>
        IsHired(building, role) &&
        string.Equals(
            building.modData.GetValueOrDefault(PaidKey(role)),
            GetDateKey(),
            StringComparison.Ordinal);

    /// <summary>
    /// Falls back to the role name when no name is stored.
    /// </summary>
    public static string GetWorkerName(Building building, string role) =>
        building.modData.GetValueOrDefault(NameKey(role)) ?? role;

    public static int GetPayrollBalance(Building building)
    {
        // A missing or non-numeric balance reads as 0, and negatives are clamped, so "-50" also
        // gives 0.
        if (!int.TryParse(
                building.modData.GetValueOrDefault(PayrollBalanceKey),
                out int balance))
            return 0;

        return Math.Max(0, balance);
    }

    /// <summary>
    /// Year 2, spring, day 14 gives "2:spring:14", and IsPaidToday compares the stored PaidKey
    /// value against this string.
    /// </summary>
    public static string GetDateKey() =>
        $"{Game1.year}:{Game1.currentSeason}:{Game1.dayOfMonth}";
    /// <summary>
    /// A null building gives a null type and so returns false.
    /// </summary>
    public static bool IsWorkerHouse(Building? building) =>
        string.Equals(building?.buildingType.Value, BuildingId, StringComparison.Ordinal);
    public static bool IsManagedRole(string role) =>
        role is SupplyRole or HarvestRole or LedgerRole;
    /// <summary>
    /// Any role other than the three managed ones gets an empty label.
    /// </summary>
    public static string GetRoleLabel(string role) =>
        role switch
        {
            SupplyRole => "SUPPLIES",
            HarvestRole => "HARVEST",
            LedgerRole => "CONTRACTS",
            _ => ""
        };

    /// <summary>
    /// Returns false for a null location or a missing key, and the value must be "true" in any
    /// case.
    /// </summary>
    public static bool IsHomestead(StardewValley.GameLocation? location) =>
        location?.modData.TryGetValue(QuantumHomesteadKey, out string value) == true &&
        string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Identifies a building by its location name and tile, e.g. "Farm|12,5", so moving the
    /// building changes the key.
    /// </summary>
    public static string GetBuildingKey(StardewValley.Buildings.Building building) =>
        $"{building.parentLocationName.Value}|{building.tileX.Value},{building.tileY.Value}";

    /// <summary>
    /// Sorts by row and then by column, so the same set always serializes the same way: (3,1),
    /// (1,2), (0,1) becomes "0,1;3,1;1,2". Duplicates are kept.
    /// </summary>
    public static string SerializePoints(IEnumerable<Microsoft.Xna.Framework.Point> points) =>
        string.Join(
            ';',
            points
                .OrderBy(point => point.Y)
                .ThenBy(point => point.X)
                .Select(point => $"{point.X},{point.Y}"));

    public static System.Collections.Generic.IReadOnlyList<
        Microsoft.Xna.Framework.Point> ParsePoints(string value)
    {
        // Null, empty or blank text yields an empty list.
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<Microsoft.Xna.Framework.Point>();

        var points = new System.Collections.Generic.List<
            Microsoft.Xna.Framework.Point>();
        // Empty tokens from ";;" or a trailing ";" are dropped, and malformed tokens are skipped
        // silently, so "1,2;x,3;4,5,6" parses to just (1,2).
        string[] tokens =
            value.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (string token in tokens)
        {
            // TrimEntries lets " 1 , 2 " parse as (1,2).
            string[] coordinates =
                token.Split(',', StringSplitOptions.TrimEntries);
            if (coordinates.Length == 2 &&
                int.TryParse(coordinates[0], out int x) &&
                int.TryParse(coordinates[1], out int y))
            {
                points.Add(new Microsoft.Xna.Framework.Point(x, y));
            }
        }
        return points;
    }

    public static bool TryParsePoint(
        string? value,
        out Microsoft.Xna.Framework.Point point)
    {
        // The point starts at Zero so it is assigned on every path. A null value, a part count
        // other than two, or a non-integer part returns false.
        point = Microsoft.Xna.Framework.Point.Zero;
        string[] coordinates =
            value?.Split(',', StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        return coordinates.Length == 2 &&
            int.TryParse(coordinates[0], out point.X) &&
            int.TryParse(coordinates[1], out point.Y);
    }
}
