/*
 * Names the animal-house flag that records a rancher opening an automatic coop or barn door.
 */
namespace HomesteadFarmhands;

internal static class CoopHayDoorManager
{
    public const string OpenedByRancherKey = "garnovex.HomesteadFarmhands/DoorOpenedByRancher";
}
