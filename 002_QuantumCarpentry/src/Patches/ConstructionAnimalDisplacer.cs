/*
 * Moves farm animals off the tiles a building is about to occupy. The footprint, the extra
 * placement tiles and the tile below the door become one reserved set. Each animal on that set,
 * taken in myID order, goes to the first candidate from ConstructionAnimalDisplacementPolicy that
 * passes the tile checks, or stays put with a warning.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData.Buildings;

namespace QuantumCarpentry.Patches;

internal static class ConstructionAnimalDisplacer
{
    internal static void MoveAnimalsOutOfFootprint(
        GameLocation location,
        Vector2 origin,
        int width,
        int height,
        System.Collections.Generic.IEnumerable<BuildingPlacementTile>? additionalTiles,
        Point? humanDoor)
    {
        if (location.animals.Length == 0)
            return;

        var reserved = GetReservedTiles(origin, width, height, additionalTiles, humanDoor);
        // Ordering by myID keeps the move order the same on each run, and earlier moves count as
        // occupied tiles for later animals.
        FarmAnimal[] affectedAnimals = location.animals.Values
            .Where(animal => reserved.Contains(((int)animal.Tile.X, (int)animal.Tile.Y)))
            .OrderBy(animal => animal.myID.Value)
            .ToArray();

        if (affectedAnimals.Length == 0)
            return;

        // The larger of the first layer's width and height bounds how far the candidate search
        // reaches.
        int mapSearchLimit = Math.Max(location.Map.Layers[0].LayerWidth, location.Map.Layers[0].LayerHeight);
        int moved = 0;

        foreach (FarmAnimal animal in affectedAnimals)
        {
            var destination = ConstructionAnimalDisplacementPolicy.GetCandidateTiles(
                    (int)animal.Tile.X,
                    (int)animal.Tile.Y,
                    reserved,
                    mapSearchLimit)
                .Where(candidate => IsSafeDestination(location, animal, candidate))
                .Select(candidate => ((int X, int Y)?)candidate)
                .FirstOrDefault();
            if (destination is not { } safeTile)
            {
                ModEntry.Log(
                    $"Couldn't find a safe tile to move animal {animal.myID.Value} away from construction at {origin}.",
                    LogLevel.Warn);
                continue;
            }

            animal.StopAllActions();
            animal.setTileLocation(new Vector2(safeTile.X, safeTile.Y));
            moved++;
        }

        if (moved > 0)
            ModEntry.Log(
                $"Moved {moved} animal(s) away from construction at {location.NameOrUniqueName} {origin}.",
                LogLevel.Trace);
    }

    private static System.Collections.Generic.HashSet<(int X, int Y)> GetReservedTiles(
        Vector2 origin,
        int width,
        int height,
        System.Collections.Generic.IEnumerable<BuildingPlacementTile>? additionalTiles,
        Point? humanDoor)
    {
        int x = (int)origin.X;
        int y = (int)origin.Y;
        var reserved = new System.Collections.Generic.HashSet<(int X, int Y)>();

        // Example: origin (10, 5), width 3 and height 2 reserve x 10 to 12 on rows 5 and 6.
        for (int dy = 0; dy < height; dy++)
            for (int dx = 0; dx < width; dx++)
                reserved.Add((x + dx, y + dy));

        foreach (BuildingPlacementTile tile in additionalTiles ?? Array.Empty<BuildingPlacementTile>())
        {
            // TileArea is an offset from the origin, and Bottom and Right are exclusive.
            for (int dy = tile.TileArea.Y; dy < tile.TileArea.Bottom; dy++)
                for (int dx = tile.TileArea.X; dx < tile.TileArea.Right; dx++)
                    reserved.Add((x + dx, y + dy));
        }

        // Negative door coordinates mean no door. Otherwise the tile just below the door is kept
        // clear, so door (1, 1) at origin (10, 5) reserves (11, 7).
        if (humanDoor is { X: >= 0, Y: >= 0 } doorOffset)
            reserved.Add((x + doorOffset.X, y + doorOffset.Y + 1));

        return reserved;
    }

    private static bool IsSafeDestination(GameLocation location, FarmAnimal animal, (int X, int Y) candidate)
    {
        Vector2 tile = new(candidate.X, candidate.Y);
        return location.isTileOnMap(tile)
            && !location.isWaterTile(candidate.X, candidate.Y)
            && location.isTilePassable(tile)
            && location.CanItemBePlacedHere(tile)
            && location.animals.Values.All(other => other == animal || other.Tile != tile);
    }
}
