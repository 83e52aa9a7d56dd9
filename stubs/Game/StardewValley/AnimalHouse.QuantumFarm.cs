// QuantumFarm's additions to the game's animal houses and slime hutches.
using System.Runtime.CompilerServices;
using Netcode;
using StardewValley.Network;

namespace StardewValley
{
    public partial class AnimalHouse
    {
        public readonly NetInt animalLimit = new(4);

        public NetLongDictionary<FarmAnimal, NetRef<FarmAnimal>> Animals => this.animals;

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

    public partial class SlimeHutch
    {
        /// <summary>
        /// In this stub the slime hutch's day update only hands off to the base location's update,
        /// unlike the game's SlimeHutch, which also empties its filled water troughs and can place
        /// slime balls.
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
