/*
 * Holds the homestead types: a status source that returns string maps, access levels, resident
 * kinds, result codes for relocating or renaming animals, and the ts_warp argument parser. The
 * parser accepts only two forms: two arguments naming farm, homestead or tome, or three naming
 * toplayer plus a non-blank player.
 */
using System.Collections.Generic;

namespace QuantumFarm;

internal interface ITemporalReplayStatusApi
{
    IDictionary<string, string> GetStatus();
}

public enum HomesteadAccessLevel
{
    Private,
    Visitors,
    Communal
}

internal enum HomesteadResidentKind
{
    FarmAnimal,
    FishPopulation,
    Slime
}

internal enum AnimalRelocationDecision
{
    Allowed,
    NotOwner,
    WrongFarm,
    Incompatible,
    UnderConstruction,
    AlreadyHome,
    Full,
    Busy,
    Occupied,
    NoEmptyTank,
    NoSafeTile
}

internal enum AnimalRenameDecision
{
    Allowed,
    NotOwner,
    WrongFarm,
    MissingAnimal,
    Empty,
    TooLong,
    Duplicate
}

internal static class WarpCommandSyntax
{
    internal const string Usage = "Usage: ts_warp <player> farm | homestead | tome | toplayer <player>";

    /// <summary>
    /// Every out value is set even on failure, with empty strings for missing arguments. For
    /// example, {"p1","Farm"} is lowercased to "farm" and is valid, but {"p1","toplayer"} fails and
    /// returns Usage as the error.
    /// </summary>
    internal static bool TryParse(string[] args, out string targetPlayer, out string destination, out string destinationPlayer, out string error)
    {
        targetPlayer = args.Length > 0 ? args[0] : "";
        destination = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        destinationPlayer = args.Length > 2 ? args[2] : "";

        // A third argument after "farm" makes the input invalid.
        bool simpleDestination = args.Length == 2 && destination is "farm" or "homestead" or "tome";
        bool playerDestination = args.Length == 3 && destination == "toplayer" && !string.IsNullOrWhiteSpace(destinationPlayer);
        bool valid = simpleDestination || playerDestination;

        error = valid ? "" : Usage;
        return valid;
    }
}
