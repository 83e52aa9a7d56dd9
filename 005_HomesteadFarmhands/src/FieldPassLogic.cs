/*
 * IsContinuous is true for five productive results: harvest, dead-crop clearing, planting,
 * watering and fertilizing. Priorities lists three of these in a fixed order and leaves out
 * planting and fertilizing.
 */
using System.Collections.Generic;

namespace HomesteadFarmhands;

internal static class FieldPassLogic
{
    public static bool IsContinuous(WorkResult result) => result is WorkResult.Harvested or WorkResult.ClearedDeadCrop or WorkResult.Planted or WorkResult.Watered or WorkResult.Fertilized;

    public static IReadOnlyList<WorkResult> Priorities { get; } = [WorkResult.Harvested, WorkResult.ClearedDeadCrop, WorkResult.Watered];
}
