/*
 * Holds progression-check results bound to one player object and one save id. Begin clears
 * everything and records both. IsCurrent matches only after the caller sets Configured, with the
 * same player reference and the same save id. Reset and Preflight also drop that binding.
 */
using System.Collections.Generic;

namespace QuantumFarm;

/// <summary>Tracks progression validation state for one player and save.</summary>
internal sealed class ProgressionValidationState
{
    private object? player;
    private ulong saveId;

    public bool Configured { get; set; }
    public int NpcFriendship { get; set; }
    public IDictionary<string, string> ProfessionChoices { get; set; } =
        new Dictionary<string, string>();
    public IDictionary<string, string> Professions { get; set; } = new Dictionary<string, string>();
    public IDictionary<string, string> LevelSync { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Copies the dependencies and overrides two keys: State becomes READY only when the input
    /// State is exactly PASSED, otherwise FAILED.
    /// </summary>
    public IDictionary<string, string> Preflight(IDictionary<string, string> dependencies)
    {
        Reset();
        return new Dictionary<string, string>(dependencies)
        {
            ["State"] = dependencies.TryGetValue("State", out var state) && state == "PASSED"
                ? "READY" : "FAILED",
            ["ProgressionFixture"] = "NOT_PREPARED"
        };
    }

    public void Begin(object currentPlayer, ulong currentSave)
    {
        Reset();
        player = currentPlayer;
        saveId = currentSave;
    }

    public bool IsCurrent(object currentPlayer, ulong currentSave) =>
        Configured && ReferenceEquals(player, currentPlayer) && saveId == currentSave;

    /// <summary>
    /// New dictionaries replace the old ones, so collections a caller still holds keep their
    /// previous contents.
    /// </summary>
    public void Reset()
    {
        player = null;
        saveId = 0;
        Configured = false;
        NpcFriendship = 0;
        ProfessionChoices = new Dictionary<string, string>();
        Professions = new Dictionary<string, string>();
        LevelSync = new Dictionary<string, string>();
    }
}
