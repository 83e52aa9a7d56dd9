/*
 * Validates an animal rename: ownership, presence at the homestead and the animal's existence come
 * first, then the trimmed name's length, then uniqueness, with the first failure reported.
 */
namespace QuantumFarm;

internal static class AnimalRenamePolicy
{
    internal const int MaximumLength = 24;

    internal static string Normalize(string? requestedName)
    {
        // Null becomes empty and surrounding whitespace is dropped, so "  Bess  " counts as 4
        // characters and a whitespace-only name is Empty.
        return requestedName?.Trim() ?? "";
    }

    internal static AnimalRenameDecision Validate(
        long requesterId,
        long homesteadOwnerId,
        long animalOwnerId,
        bool requesterAtHomestead,
        bool animalExists,
        string? requestedName,
        bool duplicateName)
    {
        if (requesterId != homesteadOwnerId || requesterId != animalOwnerId)
            return AnimalRenameDecision.NotOwner;

        if (!requesterAtHomestead)
            return AnimalRenameDecision.WrongFarm;

        if (!animalExists)
            return AnimalRenameDecision.MissingAnimal;

        var normalized = Normalize(requestedName);
        if (normalized.Length == 0)
            return AnimalRenameDecision.Empty;

        if (normalized.Length > MaximumLength)
            return AnimalRenameDecision.TooLong;

        // The caller computes duplicateName, and it is only consulted after the length checks
        // pass.
        if (duplicateName)
            return AnimalRenameDecision.Duplicate;

        return AnimalRenameDecision.Allowed;
    }
}
