namespace HomesteadFarmhands;

/// <summary>Immutable reference to one authored NPC portrait and sprite sheet.</summary>
internal sealed record FarmhandAppearance(string Id, string DisplayName, string AssetPath);
