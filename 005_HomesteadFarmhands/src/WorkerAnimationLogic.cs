/*
 * Supplies the facing, timing and frame numbers used to animate a four-frame walking sprite.
 */
using System;

namespace HomesteadFarmhands
{
    /// <summary>Generic four-frame directional walk helpers for Gardener and Crabber.</summary>
    internal static class WorkerAnimationLogic
    {
        public const int FramesPerDirection = 4;

        /// <summary>Maps a world facing direction to the authored sprite row.</summary>
        public static int GetAuthoredSpriteFacing(int worldFacing)
        {
            // In the game's facing numbers, right (1) and left (3) swap rows; 0 stays 0, and every
            // other value, down included, uses row 2.
            return worldFacing switch
            {
                1 => 3,
                3 => 1,
                0 => 0,
                _ => 2
            };
        }

        /// <summary>Scales animation time by how far the worker moved compared with normal walking speed.</summary>
        public static double GetAnimationElapsedMilliseconds(
            double realElapsedMilliseconds,
            float movedPixels,
            float normalPixelsPerTick = 3f)
        {
            if (realElapsedMilliseconds <= 0.0
                || movedPixels <= 0f
                || normalPixelsPerTick <= 0f)
            {
                return 0.0;
            }
            // Moving 6 pixels against a normal 3 doubles 16 ms to 32 ms; slower movement keeps
            // real time, and standing still returns zero.
            return realElapsedMilliseconds *
                Math.Max(1.0, movedPixels / normalPixelsPerTick);
        }

        /// <summary>Normalizes the sprite's source frame to one of four frames in the active action row.</summary>
        public static int GetDirectionalFrame(int absoluteFrame)
        {
            // Negative frames clamp to 0; frame 6 becomes 2.
            return Math.Max(0, absoluteFrame) % FramesPerDirection;
        }
    }
}
