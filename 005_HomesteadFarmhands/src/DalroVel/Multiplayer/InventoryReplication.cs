namespace DalroVel.Multiplayer;

using System.Collections.Generic;
using Netcode;
using StardewValley;
using StardewValley.Network;
using StardewValley.Objects;

/// <summary>Synchronization gate for deferred container association.</summary>
internal static class InventoryReplication
{
    /// <summary>Returns whether a pending scalar or nested netcode mutation has been published.</summary>
    internal static bool IsSettled(INetSerializable? fields) =>
        fields is not null && !fields.NeedsTick && !fields.ChildNeedsTick;

    /// <summary>Returns whether all host-owned fields that determine chest association are published.</summary>
    internal static bool IsSettled(Chest? chest)
    {
        if (chest is null ||
            !IsSettled(chest.netItems) ||
            !IsSettled(chest.specialChestType) ||
            !IsSettled(chest.globalInventoryId))
        {
            return false;
        }

        string? inventoryId = chest.GlobalInventoryId;
        if (inventoryId is null && chest.SpecialChestType == Chest.SpecialChestTypes.JunimoChest)
            inventoryId = "JunimoChests";
        if (inventoryId is not null)
            return Game1.player?.team is not null && IsSettled(Game1.player.team.globalInventories);

        return chest.SpecialChestType != Chest.SpecialChestTypes.MiniShippingBin ||
            (Game1.player?.team is not null &&
                IsSettled(Game1.player.team.useSeparateWallets) &&
                IsSettled(chest.separateWalletItems));
    }

    internal static bool IsSettled(IEnumerable<Item>? items)
    {
        if (items is null)
            return false;
        if (items is INetObject<NetFields> mutableFields && !IsSettled(mutableFields.NetFields))
            return false;
        if (items is INetSerializable serializable && !IsSettled(serializable))
            return false;

        foreach (Item item in items)
            if (item is not null && !IsSettled(item.NetFields))
                return false;
        return true;
    }
}

/// <summary>Rejects stale deferred callbacks.</summary>
internal sealed class DeferredRequestScope
{
    private long version;
    private long? pending;

    /// <summary>Starts the single allowed callback for the current version.</summary>
    public bool TryBegin(out long ticket)
    {
        ticket = version;
        if (pending is not null)
            return false;

        pending = ticket = ++version;
        return true;
    }

    /// <summary>Returns whether a callback still owns the current version.</summary>
    public bool IsCurrent(long ticket) => pending == ticket && version == ticket;

    /// <summary>Releases the callback slot after successful processing or an intentional deferral.</summary>
    public void Complete(long ticket)
    {
        if (pending == ticket)
            pending = null;
    }

    /// <summary>Invalidates every outstanding callback of the previous generation.</summary>
    public void Invalidate()
    {
        version++;
        pending = null;
    }
}
