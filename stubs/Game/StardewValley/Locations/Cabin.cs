// Stand-in for the game's cabins (farmhand homes).
using System.Runtime.CompilerServices;
using Netcode;
using StardewValley.Network;
using StardewValley.Objects;

namespace StardewValley.Locations
{
    public partial class Cabin : FarmHouse
    {
        public readonly NetFarmerRef farmhandReference = new();

        public Cabin() { }
        public Cabin(string map) : base(map, "Cabin") { }
        public Cabin(string mapPath, string name) : base(mapPath, name) { }

        public override Farmer? owner => this.farmhandReference.Value;
        public bool HasOwner => this.farmhandReference.Value != null;

        public bool CanAssignTo(Farmer farmer) => !this.HasOwner || this.owner == farmer || this.owner!.isUnclaimedFarmhand;
        public void AssignFarmhand(Farmer farmer)
        {
            this.farmhandReference.Value = farmer;
            farmer.homeLocation.Value = this.NameOrUniqueName;
        }

        public Farmer CreateFarmhand()
        {
            var farmer = new Farmer("", Game1.Multiplayer.getNewID(), false);
            this.AssignFarmhand(farmer);
            Game1.netWorldState.Value.farmhandData[farmer.UniqueMultiplayerID] = farmer;
            return farmer;
        }

        public void OnRemoved() => this.farmhandReference.Value = null!;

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
