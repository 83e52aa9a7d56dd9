/*
 * The ledger's multiplayer messages: a farmhand's request to the host and the host's answer, and
 * the work area a player is choosing on screen.
 */
using Microsoft.Xna.Framework;

namespace HomesteadFarmhands;

internal sealed class FarmhandRequest
{
    public Guid RequestId { get; set; }
    public ulong SaveId { get; set; }
    public int Day { get; set; }
    public string Action { get; set; } = "";
    public string StationId { get; set; } = "";
    public string LocationName { get; set; } = "";
    public int BuildingTileX { get; set; }
    public int BuildingTileY { get; set; }
    public int AreaFirstX { get; set; }
    public int AreaFirstY { get; set; }
    public int AreaSecondX { get; set; }
    public int AreaSecondY { get; set; }
}

internal sealed class FarmhandResponse
{
    public Guid RequestId { get; set; }
    public ulong SaveId { get; set; }
    public int Day { get; set; }
    public string Message { get; set; } = "";
    public bool Error { get; set; }
}

internal sealed class PendingWorkArea
{
    public string LocationName { get; set; } = "";
    public int BuildingTileX { get; set; }
    public int BuildingTileY { get; set; }
    public string StationId { get; set; } = "";
    public Point? FirstCorner { get; set; }
}
