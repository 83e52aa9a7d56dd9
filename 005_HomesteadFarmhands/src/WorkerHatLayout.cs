/*
 * Gives the hat offset for a facing: X is always 1, and Y is -5, -3 or -1, with unknown facings
 * taking the down offset.
 */
namespace HomesteadFarmhands
{
    /// <summary>Small, shared head offsets for Gardener and Crabber worker sprites.</summary>
    internal static class WorkerHatLayout
    {
        public static (float X, float Y) GetAnchor(int facing)
        {
            return facing switch
            {
                0 => (1f, -5f), // Up: highest anchor.
                1 or 3 => (1f, -3f), // Left/right.
                _ => (1f, -1f)  // Down.
            };
        }
    }
}
