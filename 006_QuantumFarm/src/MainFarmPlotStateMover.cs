/*
 * Exchanges the contents of two horizontal plots on the main farm, limited to the columns from
 * plotLeft up to plotRightExclusive, by moving everything in one plot's rows onto the other's.
 * TrySwap first runs ValidatePlotBoundaries, which rejects the swap if any building, resource
 * clump, large terrain feature or furniture piece reaches into a moved plot without sitting wholly
 * inside one plot and the owned columns. Only after that check passes does it re-key the tile
 * dictionaries and shift entities, so a rejected swap leaves the farm unchanged. Tile-space Y
 * swapping is delegated to PlotMovePolicy.SwapY, and pixel positions are converted to tiles and
 * back around it.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace QuantumFarm;

internal static class MainFarmPlotStateMover
{
    /// <summary>
    /// Returns true once every affected object has been moved; returns false with a message in
    /// error, before anything is touched, when validation finds an object crossing a plot or column
    /// boundary.
    /// </summary>
    internal static bool TrySwap(
        Farm farm,
        int source,
        int target,
        int plotHeight,
        int plotLeft,
        int plotRightExclusive,
        string plotKey,
        IEnumerable<Farmer> farmers,
        out string? error)
    {
        error = null;
        if (!ValidatePlotBoundaries(farm, source, target, plotHeight, plotLeft, plotRightExclusive, out error))
            return false;

        // Objects and terrain features are stored by tile key, so moving them means re-keying
        // their dictionary entries rather than editing the items.
        SwapDictionary(farm.netObjects, source, target, plotHeight, plotLeft, plotRightExclusive);
        SwapDictionary(farm.terrainFeatures, source, target, plotHeight, plotLeft, plotRightExclusive);
        // Clumps are picked by their anchor tile alone. Validation has already required the
        // clump's full width and height to lie inside one plot and the owned columns, so shifting
        // the anchor carries the whole clump.
        foreach (var feature in farm.resourceClumps.Where(item =>
                     IsMovedTile(item.Tile, source, target, plotHeight, plotLeft, plotRightExclusive)))
            feature.Tile = new Vector2(feature.Tile.X, SwapTileY(feature.Tile.Y, source, target, plotHeight));

        foreach (var feature in farm.largeTerrainFeatures.Where(item =>
                     IsMovedTile(item.Tile, source, target, plotHeight, plotLeft, plotRightExclusive)))
            feature.Tile = new Vector2(feature.Tile.X, SwapTileY(feature.Tile.Y, source, target, plotHeight));

        foreach (var furniture in farm.furniture.Where(item =>
                     IsMovedTile(item.TileLocation, source, target, plotHeight, plotLeft, plotRightExclusive)))
            furniture.TileLocation = new Vector2(furniture.TileLocation.X,
                SwapTileY(furniture.TileLocation.Y, source, target, plotHeight));

        foreach (var building in farm.buildings.Where(item => IsMovedTile(
                     new Vector2(item.tileX.Value, item.tileY.Value),
                     source,
                     target,
                     plotHeight,
                     plotLeft,
                     plotRightExclusive)))
        {
            // The building is moved by whole plot heights rather than through SwapTileY. For
            // example, with plotHeight 20, oldPlot 1 and newPlot 3, tileY grows by (3 - 1) * 20 =
            // 40.
            var oldPlot = PlotMovePolicy.GetPlot(building.tileY.Value, plotHeight);
            var newPlot = oldPlot == source ? target : source;
            building.tileY.Value += (newPlot - oldPlot) * plotHeight;
            // The plot tag is only overwritten where it already exists, so untagged buildings stay
            // untagged.
            if (building.modData.ContainsKey(plotKey))
                building.modData[plotKey] = newPlot.ToString(CultureInfo.InvariantCulture);
            if (building.GetIndoors() is Cabin cabin && cabin.modData.ContainsKey(plotKey))
                cabin.modData[plotKey] = newPlot.ToString(CultureInfo.InvariantCulture);
            // Runs after tileY and the plot tags have been updated.
            building.UpdateIndoorParent();
        }

        // Animals are chosen by the tile they stand on but moved through their pixel Position,
        // which SwapPixelY converts to tiles and back.
        foreach (var animal in farm.animals.Values.Where(item =>
                     IsMovedTile(item.Tile, source, target, plotHeight, plotLeft, plotRightExclusive)))
            animal.Position = new Vector2(animal.Position.X,
                SwapPixelY(animal.Position.Y, source, target, plotHeight));

        foreach (var npc in farm.characters.Where(item =>
                     IsMovedTile(item.Tile, source, target, plotHeight, plotLeft, plotRightExclusive)))
            npc.Position = new Vector2(npc.Position.X, SwapPixelY(npc.Position.Y, source, target, plotHeight));

        // The caller's farmer list may include players in other locations, so only those currently
        // on this farm are moved.
        foreach (var farmer in farmers.Where(item => item.currentLocation == farm && IsMovedTile(
                     item.Tile, source, target, plotHeight, plotLeft, plotRightExclusive)))
            farmer.Position = new Vector2(farmer.Position.X, SwapPixelY(farmer.Position.Y, source, target, plotHeight));

        return true;
    }

    /// <summary>
    /// Stops at the first offending object and reports it. Anything that touches the moved rows
    /// within the owned columns must have its anchor tile in a moved plot, and must lie wholly
    /// inside both the owned columns and the anchor's plot.
    /// </summary>
    private static bool ValidatePlotBoundaries(
        Farm farm,
        int source,
        int target,
        int plotHeight,
        int plotLeft,
        int plotRightExclusive,
        out string? error)
    {
        error = null;
        foreach (var building in farm.buildings.Where(item =>
                     TouchesMovedArea(
                         item.tileX.Value,
                         item.tileX.Value + item.tilesWide.Value,
                         item.tileY.Value,
                         item.tileY.Value + item.tilesHigh.Value)))
        {
            var oldPlot = PlotMovePolicy.GetPlot(building.tileY.Value, plotHeight);
            if (!IsMovedTile(new Vector2(building.tileX.Value, building.tileY.Value), source, target, plotHeight,
                    plotLeft, plotRightExclusive)
                || !PlotMovePolicy.IsWhollyInsideOwnedColumns(building.tileX.Value,
                    building.tileX.Value + building.tilesWide.Value,
                    plotLeft,
                    plotRightExclusive)
                || !PlotMovePolicy.IsWhollyInsidePlot(building.tileY.Value,
                    building.tileY.Value + building.tilesHigh.Value,
                    oldPlot,
                    plotHeight))
            {
                error =
                    $"building '{building.buildingType.Value}' at ({building.tileX.Value},{building.tileY.Value}) crosses a plot boundary.";
                return false;
            }
        }

        foreach (var feature in farm.resourceClumps.Where(item =>
                     TouchesMovedArea(
                         item.Tile.X,
                         item.Tile.X + item.width.Value,
                         item.Tile.Y,
                         item.Tile.Y + item.height.Value)))
        {
            var oldPlot = PlotMovePolicy.GetPlot(feature.Tile.Y, plotHeight);
            if (!IsMovedTile(feature.Tile, source, target, plotHeight, plotLeft, plotRightExclusive)
                || !PlotMovePolicy.IsWhollyInsideOwnedColumns(
                    feature.Tile.X,
                    feature.Tile.X + feature.width.Value,
                    plotLeft,
                    plotRightExclusive)
                || !PlotMovePolicy.IsWhollyInsidePlot(
                    feature.Tile.Y,
                    feature.Tile.Y + feature.height.Value,
                    oldPlot,
                    plotHeight))
            {
                error =
                    $"a resource clump at ({feature.Tile.X},{feature.Tile.Y}) crosses a plot boundary.";
                return false;
            }
        }

        // Large terrain features and furniture are measured by their pixel bounding boxes, divided
        // by 64 to get tile units, so their full footprint is checked and not just their anchor
        // tile.
        foreach (var feature in farm.largeTerrainFeatures)
        {
            var bounds = feature.getBoundingBox();
            var left = bounds.Left / 64f;
            var right = bounds.Right / 64f;
            var top = bounds.Top / 64f;
            var bottom = bounds.Bottom / 64f;
            if (!TouchesMovedArea(left, right, top, bottom))
                continue;
            var oldPlot = PlotMovePolicy.GetPlot(feature.Tile.Y, plotHeight);
            if (IsMovedTile(feature.Tile, source, target, plotHeight, plotLeft, plotRightExclusive)
                && PlotMovePolicy.IsWhollyInsideOwnedColumns(left, right, plotLeft, plotRightExclusive)
                && PlotMovePolicy.IsWhollyInsidePlot(top, bottom, oldPlot, plotHeight))
                continue;
            error =
                $"a large terrain feature at ({feature.Tile.X},{feature.Tile.Y}) crosses a plot boundary.";
            return false;
        }

        foreach (var furniture in farm.furniture)
        {
            var bounds = furniture.GetBoundingBox();
            var left = bounds.Left / 64f;
            var right = bounds.Right / 64f;
            var top = bounds.Top / 64f;
            var bottom = bounds.Bottom / 64f;
            if (!TouchesMovedArea(left, right, top, bottom))
                continue;
            var oldPlot = PlotMovePolicy.GetPlot(furniture.TileLocation.Y, plotHeight);
            if (IsMovedTile(furniture.TileLocation, source, target, plotHeight, plotLeft, plotRightExclusive)
                && PlotMovePolicy.IsWhollyInsideOwnedColumns(left, right, plotLeft, plotRightExclusive)
                && PlotMovePolicy.IsWhollyInsidePlot(top, bottom, oldPlot, plotHeight))
                continue;
            error =
                $"furniture '{furniture.DisplayName}' at ({furniture.TileLocation.X},{furniture.TileLocation.Y}) crosses a plot boundary.";
            return false;
        }

        return true;

        // Captures source, target, plotHeight and the column range from the enclosing method. It
        // combines the row test with PlotMovePolicy's column-overlap test.
        bool TouchesMovedArea(float left, float right, float top, float bottomExclusive)
        {
            return TouchesMovedPlot(top, bottomExclusive, source, target, plotHeight)
                   && PlotMovePolicy.TouchesOwnedColumns(left, right, plotLeft, plotRightExclusive);
        }
    }

    /// <summary>
    /// Moves every entry whose key tile lies in a moved plot and in the owned columns to the
    /// matching tile of the other plot, keeping the same value.
    /// </summary>
    private static void SwapDictionary<T, TField>(
        NetVector2Dictionary<T, TField> values,
        int source,
        int target,
        int plotHeight,
        int plotLeft,
        int plotRightExclusive)
        where TField : Netcode.NetField<T, TField>, new()
    {
        // The matching pairs are copied into a list first, because the dictionary is changed while
        // they are processed.
        var movedPairs = values.Pairs
            .Where(pair => IsMovedTile(pair.Key, source, target, plotHeight, plotLeft, plotRightExclusive))
            .ToList();
        // All moved keys are removed before any are re-added. In a swap, a destination key is
        // usually still held by a pair that has yet to move out of it, so adding one at a time
        // would collide.
        foreach (var pair in movedPairs)
            values.Remove(pair.Key);
        foreach (var pair in movedPairs)
            values.Add(new Vector2(pair.Key.X, SwapTileY(pair.Key.Y, source, target, plotHeight)), pair.Value);
    }

    /// <summary>
    /// A row counts as moved when PlotMovePolicy places it in either the source plot or the target
    /// plot.
    /// </summary>
    private static bool IsMovedPlot(float tileY, int source, int target, int plotHeight)
    {
        var plot = PlotMovePolicy.GetPlot(tileY, plotHeight);
        return plot == source || plot == target;
    }

    private static bool IsMovedTile(Vector2 tile, int source, int target, int plotHeight, int plotLeft,
        int plotRightExclusive)
    {
        return PlotMovePolicy.IsInsideOwnedColumns(tile.X, plotLeft, plotRightExclusive)
               && IsMovedPlot(tile.Y, source, target, plotHeight);
    }

    /// <summary>
    /// Treats plot n as covering rows (n - 1) * plotHeight up to n * plotHeight, exclusive, and
    /// tests the span for overlap. For example, with plotHeight 20 and source 2, a span from top 38
    /// to bottomExclusive 42 overlaps because 38 &lt; 40 and 42 &gt; 20.
    /// </summary>
    private static bool TouchesMovedPlot(float top, float bottomExclusive, int source, int target, int plotHeight)
    {
        return (top < source * plotHeight && bottomExclusive > (source - 1) * plotHeight)
               || (top < target * plotHeight && bottomExclusive > (target - 1) * plotHeight);
    }

    private static float SwapTileY(float y, int source, int target, int plotHeight)
    {
        return PlotMovePolicy.SwapY(y, source, target, plotHeight);
    }

    /// <summary>
    /// Divides by 64 pixels per tile, swaps in tile units, and multiplies back. For example, a y of
    /// 1312 becomes 20.5 tiles before the swap.
    /// </summary>
    private static float SwapPixelY(float y, int source, int target, int plotHeight)
    {
        return PlotMovePolicy.SwapY(y / 64f, source, target, plotHeight) * 64f;
    }
}
