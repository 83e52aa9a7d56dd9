/*
 * Holds fixed tile coordinates for an exterior doorway and a homestead door. It also converts
 * between absolute Y and plot-local Y, where each plot is a band of 18 rows numbered from 1.
 */
namespace QuantumFarm
{
    internal static class ExteriorDoorwayLayout
    {
        internal const int DoorLeft = 19;
        internal const int DoorRight = 20;
        internal const int TemplateLeft = 30;
        internal const int TemplateRight = 31;
        internal const int Top = 0;
        internal const int Threshold = 3;
        internal const int PlotHeight = 18;

        internal const int HomesteadTemplateLeft = 65;
        internal const int HomesteadTemplateRight = 69;
        internal const int HomesteadDoorLeft = 40;
        internal const int HomesteadDoorRight = 44;
        internal const int HomesteadDoorTop = 0;
        internal const int HomesteadDoorBottom = 7;
        internal const int HomesteadDoorThresholdX = 42;
        internal const int HomesteadDoorThresholdY = 6;

        /// <summary>
        /// Negative Y maps to plot 0. For example, Y 40 gives 40 / 18 = 2, plus 1, so plot 3.
        /// </summary>
        internal static int GetPlot(int absoluteY) => absoluteY >= 0 ? (absoluteY / PlotHeight) + 1 : 0;
        /// <summary>
        /// Shifts a local row into its plot. Local row 4 in plot 3 becomes 4 + 2 * 18 = 40, which
        /// is the arrival row GetMainFarmDoorwayArrival returns for that plot.
        /// </summary>
        internal static int OffsetY(int localY, int plot) => localY + ((plot - 1) * PlotHeight);

        internal static Microsoft.Xna.Framework.Point GetMainFarmDoorwayArrival(int plot)
            => new Microsoft.Xna.Framework.Point(DoorLeft, OffsetY(4, plot));
    }
}
