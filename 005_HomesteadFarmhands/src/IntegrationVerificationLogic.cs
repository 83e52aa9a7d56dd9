/*
 * Checks scenario outcomes. A post-action check passes when the target is gone or has left the
 * state that prompted the work. Route recording requires the "midday-running" phase, a matching
 * worker phase and the target still present.
 */
namespace HomesteadFarmhands;

internal static class IntegrationVerificationLogic
{
    /// <summary>
    /// A harvested crop passes if it is removed, or if it remains while neither dead nor
    /// harvestable.
    /// </summary>
    public static bool HarvestedCropWasProcessed(bool cropExists, bool isDead, bool isHarvestable) => !cropExists || !isDead && !isHarvestable;

    public static bool DeadCropWasCleared(bool cropExists, bool isDead) => !cropExists || !isDead;

    public static bool TapperOutputWasCollected(bool readyForHarvest) => !readyForHarvest;

    public static bool ShouldRecordRancherRoute(string scenarioPhase, string workerPhase, bool targetStillPresent) =>
        scenarioPhase == "midday-running" && workerPhase == "WalkingToAnimalWork" && targetStillPresent;

    public static bool ShouldRecordCrabberRoute(string scenarioPhase, string workerPhase, bool readyPotStillPresent) =>
        scenarioPhase == "midday-running" &&
            workerPhase is "LeavingLodgeForCrabPots" or "TravelingToCrabPots" &&
            readyPotStillPresent;

    public static bool ShouldRecordCrabberQueueSplit(string scenarioPhase, bool harvestFinishedBeforeBait) =>
        scenarioPhase == "midday-running" && harvestFinishedBeforeBait;
}
