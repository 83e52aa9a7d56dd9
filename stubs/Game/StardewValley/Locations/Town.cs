// Stand-in for the game's town.
using System.Runtime.CompilerServices;
using Netcode;

namespace StardewValley.Locations
{
    public partial class Town : GameLocation
    {
        public readonly NetInt daysUntilCommunityUpgrade = new();

        public Town() { }
        public Town(string mapPath, string name) : base(mapPath, name) { }

        /// <summary>
        /// This only passes to the base, so daysUntilCommunityUpgrade never counts down here. The
        /// game's Town lowers it each day.
        /// </summary>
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
