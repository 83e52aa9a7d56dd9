namespace QuantumFarm;

/// <summary>
/// Tracks a cancellable outstanding local Mini-Obelisk travel. Its existence is
/// also the player's input barrier across the warp's deliberate delay window.
/// Each attempt receives its own generation so a cancelled delayed callback
/// cannot mistake a later attempt for its own.
/// </summary>
internal sealed class LocalTravelRequest
{
    private long generation;
    private object? farmer;
    private object? origin;
    private ulong save;
    private uint day;

    public bool Pending => this.farmer is not null;

    public bool Owns(long ticket) => this.Pending && ticket == this.generation;

    public bool HasOrigin(object? location) => this.Pending && this.origin == location;

    public long Begin(
        object? player,
        object? location,
        ulong saveId,
        uint date)
    {
        this.farmer = player;
        this.origin = location;
        this.save = saveId;
        this.day = date;
        return ++this.generation;
    }

    public bool IsCurrent(
        long ticket,
        object? player,
        object? location,
        ulong saveId,
        uint date)
    {
        return this.Pending
            && ticket == this.generation
            && this.farmer == player
            && this.origin == location
            && this.save == saveId
            && this.day == date;
    }

    public bool TryComplete(
        long ticket,
        object? player,
        object? location,
        ulong saveId,
        uint date)
    {
        if (!this.IsCurrent(ticket, player, location, saveId, date))
            return false;

        this.Cancel();
        return true;
    }

    public void Cancel()
    {
        this.farmer = null;
        this.origin = null;
        this.generation++;
    }
}
