/*
 * Maps a tile offset to a lodge station; only tiles on the door's row that fall inside the
 * building width count.
 */
namespace HomesteadFarmhands;

/// <summary>Maps a local exterior tile relative to the lodge's top-left corner.</summary>
internal static class ExteriorInteractionLogic
{
    public static ExteriorStation GetStation(int relativeX, int relativeY, int buildingWidth, int doorX, int doorY)
    {
        if (relativeY != doorY || relativeX < 0 || relativeX >= buildingWidth)
            return ExteriorStation.None;

        // The Work Ledger sits just right of the door.
        if (relativeX == doorX + 1)
            return ExteriorStation.Ledger;

        // Supplies are at the left end.
        if (relativeX <= 1)
            return ExteriorStation.Supplies;

        // Harvest is at the opposite end.
        if (relativeX >= buildingWidth - 2)
            return ExteriorStation.Harvest;

        return ExteriorStation.None;
    }
}
