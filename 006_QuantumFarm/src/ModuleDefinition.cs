namespace QuantumFarm;

/// <summary>A hosted module: its folder key under modules/, its assembly file name, and the mod id it had as a standalone mod.</summary>
internal sealed record ModuleDefinition(string Key, string Assembly, string LegacyId);
