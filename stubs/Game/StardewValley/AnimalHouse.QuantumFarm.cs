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

        public void adoptAnimal(FarmAnimal animal)
        {
            this.animals[animal.myID.Value] = animal;
            if (!this.animalsThatLiveHere.Contains(animal.myID.Value))
                this.animalsThatLiveHere.Add(animal.myID.Value);
            animal.home = this.GetParentLocation()?.buildings.FirstOrDefault(b => b.indoors.Value == this);
            animal.currentLocation = this;
        }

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
        public readonly bool[] waterSpots = new bool[4];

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
