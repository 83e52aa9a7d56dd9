/*
 * Decides whether an animal may move to a new building and returns the first failing reason, or
 * Allowed. Validate checks ownership and compares farm names itself. ValidateResident takes those
 * facts as precomputed flags and adds a safe-tile check at the end.
 */
namespace QuantumFarm;

internal static class AnimalRelocationPolicy
{
    internal static AnimalRelocationDecision Validate(
        long requesterId,
        long homesteadOwnerId,
        long animalOwnerId,
        string sourceFarmName,
        string targetFarmName,
        bool canLiveInTarget,
        bool targetUnderConstruction,
        bool targetIsCurrentHome,
        int targetResidents,
        int targetCapacity)
    {
        // The requester must match both the homestead owner and the animal owner; matching only
        // one of them still gives NotOwner.
        if (requesterId != homesteadOwnerId || requesterId != animalOwnerId)
            return AnimalRelocationDecision.NotOwner;

        // A blank source name is WrongFarm even when the target is blank too, and string.Equals is
        // ordinal and case-sensitive, so "Farm" and "farm" differ.
        if (string.IsNullOrWhiteSpace(sourceFarmName) || !sourceFarmName.Equals(targetFarmName))
            return AnimalRelocationDecision.WrongFarm;

        if (!canLiveInTarget)
            return AnimalRelocationDecision.Incompatible;

        if (targetUnderConstruction)
            return AnimalRelocationDecision.UnderConstruction;

        if (targetIsCurrentHome)
            return AnimalRelocationDecision.AlreadyHome;

        // Being at capacity counts as Full: 4 residents in a capacity-4 building fail, and a
        // capacity of 0 always fails.
        if (targetResidents >= targetCapacity)
            return AnimalRelocationDecision.Full;

        return AnimalRelocationDecision.Allowed;
    }

    internal static AnimalRelocationDecision ValidateResident(
        bool sameFarm,
        bool compatibleTarget,
        bool targetUnderConstruction,
        bool targetIsCurrentHome,
        int targetResidents,
        int targetCapacity,
        bool targetHasSafeTile)
    {
        if (!sameFarm)
            return AnimalRelocationDecision.WrongFarm;

        if (!compatibleTarget)
            return AnimalRelocationDecision.Incompatible;

        if (targetUnderConstruction)
            return AnimalRelocationDecision.UnderConstruction;

        if (targetIsCurrentHome)
            return AnimalRelocationDecision.AlreadyHome;

        if (targetResidents >= targetCapacity)
            return AnimalRelocationDecision.Full;

        // This runs after the capacity check, so a target that is both full and without a safe
        // tile reports Full.
        if (!targetHasSafeTile)
            return AnimalRelocationDecision.NoSafeTile;

        return AnimalRelocationDecision.Allowed;
    }
}
