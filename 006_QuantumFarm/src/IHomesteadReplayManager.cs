/*
 * Contract for listing homestead locations, getting each one's proxy building, and initializing
 * homesteads and per-player infrastructure.
 */
using System.Collections.Generic;
using StardewValley;
using StardewValley.Buildings;

namespace QuantumFarm;

public interface IHomesteadReplayManager
{
    List<GameLocation> GetAllHomesteads();
    Building GetHomeProxy(GameLocation homestead);
    void InitializeHomesteads();
    void EnsurePlayerInfrastructure();
}
