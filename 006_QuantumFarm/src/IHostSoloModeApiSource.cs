/*
 * Contract that reports whether host solo mode is active and which locations, keys or main-farm
 * rows progress, with disposable progression scopes.
 */
using System;
using StardewValley;

namespace QuantumFarm;

internal interface IHostSoloModeApiSource
{
    bool IsActive { get; }

    bool ShouldProgressLocation(GameLocation? location);
    bool ShouldProgressLocationKey(string? locationKey);
    bool ShouldProgressMainFarmTile(GameLocation location, int tileY);
    IDisposable BeginLocationProgression(GameLocation location);
}
