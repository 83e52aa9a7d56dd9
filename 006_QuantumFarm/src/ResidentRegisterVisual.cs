using Microsoft.Xna.Framework;
using StardewValley;

namespace QuantumFarm;
/// <summary>Shared geometry for birthday registers on the aquarium and slime-hutch walls.</summary>
internal static class ResidentRegisterVisual
{
    internal const int BoardHeight = 48;
    internal const int TopOffset = 8;
    internal const int AquariumWallTileY = 2;
    internal const int AquariumInteractionTileY = AquariumWallTileY + 1;
    internal const int SlimeHutchWallTileX = 14;
    internal const int SlimeHutchWallTileY = 2;
    internal const int SlimeHutchInteractionTileY = SlimeHutchWallTileY + 1;

    internal static Point GetActionTile(Point visualTile, bool raised)
    {
        return raised ? new Point(visualTile.X, visualTile.Y + 1) : visualTile;
    }

    /// <summary>Keep an internal wall above standard walkable terrain and below furniture.</summary>
    internal static float GetLayerDepth(int tileY)
    {
        const int wallTileHeight = 64;
        return (tileY * wallTileHeight + TopOffset + BoardHeight + 4) / 10000f;
    }
}
