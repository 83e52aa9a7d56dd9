// Stand-in for the game's mine levels.
using System.Runtime.CompilerServices;

namespace StardewValley.Locations
{
    public partial class MineShaft : GameLocation
    {
        public static int lowestLevelReached;

        public MineShaft() { }

        /// <summary>
        /// The body is empty here, so breaking a stone drops nothing. In the game, this rolls for
        /// ore, gems, geodes and ladders.
        /// </summary>
        public void checkStoneForItems(string stoneId, int x, int y, Farmer who) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DayUpdate(int dayOfMonth) => base.DayUpdate(dayOfMonth);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void performTenMinuteUpdate(int timeOfDay) => base.performTenMinuteUpdate(timeOfDay);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void timeUpdate(int timeElapsed) => base.timeUpdate(timeElapsed);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void passTimeForObjects(int timeElapsed) => base.passTimeForObjects(timeElapsed);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void performGreenRainUpdate() => base.performGreenRainUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void performDayAfterGreenRainUpdate() => base.performDayAfterGreenRainUpdate();
    }
}
