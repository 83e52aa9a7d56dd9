using System.Collections.Generic;
using System.Linq;

namespace QuantumFarm;
/// <summary>Shared placement predicate for reserved off-map infrastructure.</summary>
internal static class ReservedInfrastructurePlacementPolicy
{
    /// <summary>Return true only for a completely clean reserved ground span.</summary>
    internal static bool CanClearGrass(
        bool overlapsBuilding,
        bool containsObject,
        IEnumerable<bool> terrainIsGrass)
    {
        return !overlapsBuilding && !containsObject && (terrainIsGrass ?? Enumerable.Empty<bool>()).All(isGrass => isGrass);
    }
}
