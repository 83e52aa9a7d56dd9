/*
 * Sets the modData keys and string formats shared by relay devices and by chest input and output
 * flags, and reads and writes them on a ModDataDictionary. Flags are stored as "true" or "false"
 * strings, enums as their member names, and numbers in the invariant culture. A device counts as
 * configured only when its schema equals SchemaVersion and its owner is not zero. ConfigureDevice
 * writes all five device keys, and ClearDevice removes them.
 */
namespace DalroVel.Automation;

using System;
using System.Globalization;
using StardewValley.Mods;

/// <summary>Mod data contract for Network Relay devices.</summary>
public static class NetworkRelayContract
{
    /// <summary>
    /// IsConfigured rejects any other stored schema number, so changing this value makes every
    /// existing device read as unconfigured.
    /// </summary>
    public const int SchemaVersion = 3;
    public const string RelayItemId = "garnovex.FjordAutomation_Relay";
    /// <summary>
    /// IsDevice compares against this qualified form exactly, so an unqualified id never matches.
    /// </summary>
    public const string RelayQualifiedItemId = "(BC)" + RelayItemId;
    public const string RelayRecipeName = "Fjord Relay";
    public const string PathwayFloorId = "garnovex.FjordAutomation_PathwayFloor";
    public const string PathwayItemId = "garnovex.FjordAutomation_Pathway";
    public const string PathwayQualifiedItemId = "(O)" + PathwayItemId;
    public const string PathwayRecipeName = "Fjord Pathway";

    public const string StoreItemsKey = "garnovex.FjordAutomation/StoreItems";
    public const string TakeItemsKey = "garnovex.FjordAutomation/TakeItems";
    public const string InputControlLockedKey = "garnovex.FjordAutomation/InputControlLocked";
    public const string OutputControlLockedKey = "garnovex.FjordAutomation/OutputControlLocked";

    private const string DevicePrefix = "garnovex.FjordAutomation/RelayDevice";
    public const string DeviceSchemaKey = DevicePrefix + "/Schema";
    public const string DeviceRoleKey = DevicePrefix + "/Role";
    public const string DeviceChannelKey = DevicePrefix + "/Channel";
    public const string DeviceDirectionKey = DevicePrefix + "/Direction";
    public const string DeviceOwnerKey = DevicePrefix + "/OwnerId";

    public static bool IsDevice(string qualifiedItemId) => qualifiedItemId == RelayQualifiedItemId;
    /// <summary>
    /// A missing or unparseable role falls back to Sender.
    /// </summary>
    public static RelayDeviceRole ReadRole(ModDataDictionary data) =>
        ReadEnum(data, DeviceRoleKey, RelayDeviceRole.Sender);
    /// <summary>
    /// Input and output default to enabled: a missing key or any value other than "false" counts as
    /// enabled. The lock checks below need exactly "true".
    /// </summary>
    public static bool IsInputEnabled(ModDataDictionary data) => data.GetValueOrDefault(StoreItemsKey) != "false";
    public static bool IsOutputEnabled(ModDataDictionary data) => data.GetValueOrDefault(TakeItemsKey) != "false";
    public static void SetChestInputEnabled(ModDataDictionary data, bool enabled) => data[StoreItemsKey] = enabled ? "true" : "false";
    public static void SetChestOutputEnabled(ModDataDictionary data, bool enabled) => data[TakeItemsKey] = enabled ? "true" : "false";
    public static bool IsInputControlLocked(ModDataDictionary data) => data.GetValueOrDefault(InputControlLockedKey) == "true";
    public static bool IsOutputControlLocked(ModDataDictionary data) => data.GetValueOrDefault(OutputControlLockedKey) == "true";
    public static void SetInputControlLocked(ModDataDictionary data, bool locked) => data[InputControlLockedKey] = locked ? "true" : "false";
    public static void SetOutputControlLocked(ModDataDictionary data, bool locked) => data[OutputControlLockedKey] = locked ? "true" : "false";

    public static RelayChannel ReadChannel(ModDataDictionary data) =>
        ReadEnum(data, DeviceChannelKey, RelayChannel.Red);
    public static RelayDirection ReadDirection(ModDataDictionary data) =>
        ReadEnum(data, DeviceDirectionKey, RelayDirection.Down);
    /// <summary>
    /// A missing or unparseable owner reads as 0, which IsConfigured treats as unconfigured.
    /// </summary>
    public static long ReadOwnerId(ModDataDictionary data) =>
        long.TryParse(data.GetValueOrDefault(DeviceOwnerKey), NumberStyles.Integer, CultureInfo.InvariantCulture,
            out long owner)
            ? owner
            : 0L;
    public static bool IsConfigured(ModDataDictionary data) =>
        int.TryParse(data.GetValueOrDefault(DeviceSchemaKey), NumberStyles.Integer, CultureInfo.InvariantCulture,
            out int schema)
        && schema == SchemaVersion
        && ReadOwnerId(data) != 0;

    public static void ConfigureDevice(ModDataDictionary data, RelayDeviceRole role, RelayChannel channel,
        RelayDirection direction, long ownerId)
    {
        // A zero owner would fail IsConfigured anyway, so the device keys are removed instead of
        // being written.
        if (ownerId == 0L)
        {
            ClearDevice(data);
            return;
        }
        data[DeviceSchemaKey] = SchemaVersion.ToString(CultureInfo.InvariantCulture);
        // Enum names are written with ToString and read back by ReadEnum, which ignores case.
        data[DeviceRoleKey] = role.ToString();
        data[DeviceChannelKey] = channel.ToString();
        data[DeviceDirectionKey] = direction.ToString();
        data[DeviceOwnerKey] = ownerId.ToString(CultureInfo.InvariantCulture);
    }

    public static void ClearDevice(ModDataDictionary data)
    {
        // Only the device keys are removed. Chest input and output flags and their lock keys are
        // left as they are.
        data.Remove(DeviceSchemaKey);
        data.Remove(DeviceRoleKey);
        data.Remove(DeviceChannelKey);
        data.Remove(DeviceDirectionKey);
        data.Remove(DeviceOwnerKey);
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so a stored "7" parses to that value even if no
    /// member has it.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(ModDataDictionary data, string key, TEnum fallback)
        where TEnum : struct, Enum =>
        data.TryGetValue(key, out string? value) && Enum.TryParse(value, ignoreCase: true, out TEnum parsed)
            ? parsed
            : fallback;
}
