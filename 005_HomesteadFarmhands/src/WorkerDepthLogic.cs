/*
 * Derives a worker's feet line and compares it with an occluder's depth line to choose the draw
 * order.
 */
namespace HomesteadFarmhands
{
    /// <summary>Sorts a worker through the floor depth used by ordinary NPC rendering.</summary>
    internal static class WorkerDepthLogic
    {
        public static float GetStandingY(float positionY)
        {
            // World position marks the top edge of the worker art;
            // StandingY is therefore its floor/feet line.
            return positionY + 64f / 2f;
        }

        /// <summary>Behind-worker tiles have a larger layer depth, which SpriteBatch draws later.</summary>
        public static bool IsBehind(float standingY, float occluderDepthY)
        {
            // A worker standing at 300 is behind an occluder at 320; equal values count as in
            // front.
            return standingY < occluderDepthY;
        }
    }
}
