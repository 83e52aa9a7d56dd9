/*
 * Accepts a request only on a ready world that this peer does not host, from the host, for the
 * current save, day and local player, and not a duplicate.
 */
namespace QuantumFarm;

internal static class AdminWarpAuthority
{
    internal static bool CanAccept(
        bool worldReady,
        bool localIsHost,
        long senderId,
        long hostId,
        ulong requestSaveId,
        ulong currentSaveId,
        uint requestDay,
        uint currentDay,
        long requestedTargetId,
        long localPlayerId,
        bool duplicate)
    {
        // Checking hostId != 0 stops a zero host id from matching a sender id that is also zero.
        return worldReady
               && !localIsHost
               && senderId == hostId
               && hostId != 0
               && requestSaveId == currentSaveId
               && requestDay == currentDay
               && requestedTargetId == localPlayerId
               && !duplicate;
    }
}
