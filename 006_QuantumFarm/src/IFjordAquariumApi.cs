/*
 * Declares an aquarium building API that recognizes aquarium buildings, prepares their interiors
 * and lists their tanks as game objects. It also moves or transfers one tank's fish population to
 * another aquarium. Move and transfer each pair a nullable error query with a bool-returning
 * action.
 */
using System.Collections.Generic;
using StardewValley;
using StardewValley.Buildings;
using Object = StardewValley.Object;

namespace QuantumFarm;

public interface IFjordAquariumApi
{
    bool IsAquarium(Building building);
    void EnsureInterior(Building aquarium);
    IReadOnlyList<Object> GetTanks(Building aquarium);
    string? GetTankPopulationMoveError(Building sourceAquarium, int sourceTankIndex, Building targetAquarium);
    string? GetTankPopulationMoveError(Building sourceAquarium, int sourceTankIndex, Building targetAquarium, int targetTankIndex);
    /// <summary>
    /// This overload takes no targetTankIndex, so the implementation picks the receiving tank.
    /// </summary>
    bool MoveTankPopulation(Building sourceAquarium, int sourceTankIndex, Building targetAquarium);
    bool MoveTankPopulation(Building sourceAquarium, int sourceTankIndex, Building targetAquarium, int targetTankIndex);
    string? GetTankPopulationTransferError(Building sourceAquarium, int sourceTankIndex, Building targetAquarium, int targetTankIndex);
    bool TransferTankPopulation(Building sourceAquarium, int sourceTankIndex, Building targetAquarium, int targetTankIndex);
}
