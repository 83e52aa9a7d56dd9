/*
 * Gives a player's arrival tile on the main homestead map: a fixed column inside their assigned
 * plot, or false for other maps or unassigned players.
 */
using System;
using Microsoft.Xna.Framework;
using StardewValley;

namespace QuantumFarm
{
    internal static class MainFarmReturnArrival
    {
        internal static bool TryGet(Farm farm, Farmer? player, out Point arrival)
        {
            arrival = Point.Zero;
            if (
                player is null
                || !string.Equals(
                    farm?.mapPath.Value?.Replace('\\', '/'),
                    "Maps/Farm_HomesteadMain",
                    StringComparison.OrdinalIgnoreCase)
                || !MainFarmPlotAssignment.TryGet(player, out var plot)
            )
            {
                return false;
            }

            // Plot 1 gives (11, 9), and each later plot moves down by PlotHeight tiles.
            arrival = new Point(11, 9 + ((plot - 1) * MainFarmManager.PlotHeight));
            return true;
        }
    }
}
