namespace QuantumFarm;

/// <summary>A selectable luck profession with its display text.</summary>
internal sealed record LuckProfessionChoice(
    string Id,
    string Title,
    string Description);
