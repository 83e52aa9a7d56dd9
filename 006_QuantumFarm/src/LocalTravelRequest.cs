/*
 * Holds at most one pending travel request, for one player from one origin, identified by a
 * numbered ticket. Begin replaces any earlier request. Cancel, or a successful TryComplete, clears
 * it and bumps the number, so older tickets stop matching.
 */
namespace QuantumFarm;

/// <summary>Owns the single pending local travel request.</summary>
internal sealed class LocalTravelRequest
{
    private long generation;
    private object? farmer;
    private object? origin;
    private ulong save;
    private uint day;

    public bool Pending => farmer is not null;

    /// <summary>
    /// Checks only the ticket, not the player or location.
    /// </summary>
    public bool Owns(long ticket) => Pending && ticket == generation;

    public bool HasOrigin(object location) => Pending && origin == location;

    public long Begin(object player, object location, ulong saveId, uint date)
    {
        farmer = player;
        origin = location;
        save = saveId;
        day = date;

        return ++generation;
    }

    /// <summary>
    /// Object == compares references, so the player and location must be the same instances that
    /// were passed to Begin.
    /// </summary>
    public bool IsCurrent(
        long ticket,
        object player,
        object location,
        ulong saveId,
        uint date) =>
        Pending && ticket == generation && farmer == player && origin == location && save == saveId && day == date;

    public bool TryComplete(
        long ticket,
        object player,
        object location,
        ulong saveId,
        uint date)
    {
        if (!IsCurrent(ticket, player, location, saveId, date))
            return false;

        Cancel();
        return true;
    }

    public void Cancel()
    {
        farmer = null;
        origin = null;
        // If Begin returned 5, this makes the number 6, so ticket 5 no longer matches. The save
        // and day stay stored, but Pending is false.
        generation++;
    }
}
