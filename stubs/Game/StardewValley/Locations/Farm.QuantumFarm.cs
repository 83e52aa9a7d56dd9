// QuantumFarm's additions to the game's farm: patio and shrine spots, lightning, crows and the default buildings.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley
{
    public partial class Farm
    {
        public readonly NetInt grandpaScore = new();
        public readonly NetEvent1Field<LightningStrikeEvent, NetRef<LightningStrikeEvent>> lightningStrikeEvent = new();
        private readonly NetEvent1Field<Vector2, NetVector2> spawnCrowEvent = new();
        public Point? mapGrandpaShrinePosition;
        public Vector2? mapSpouseAreaCorner;
        public Point spousePatioSpot;

        public partial class LightningStrikeEvent
        {
            public bool bigFlash;
            public bool smallFlash;
            public bool createBolt;
            public bool destroyedTerrainFeature;
            public Vector2 boltPosition;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDefaultBuildings(bool load = true) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CacheOffBasePatioArea() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReapplyBasePatioArea() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePatio() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void addSpouseOutdoorArea(string spouseName) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void addGrandpaCandles() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Point GetGrandpaShrinePosition() => this.mapGrandpaShrinePosition ?? new Point(8, 7);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Point getFrontDoorPositionForFarmer(Farmer who) => this.GetMainFarmHouseEntry() + new Point(0, -1);

        /// <summary>
        /// The body is empty here, so DayUpdate spawns no crows. In the game, crows are spawned
        /// overnight to eat crops that are left unprotected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void addCrows() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void doLightningStrike(LightningStrikeEvent lightning) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DayUpdate(int dayOfMonth) { base.DayUpdate(dayOfMonth); this.addCrows(); for (int i = 0; i < 10; i++) this.spawnWeeds(false); this.UpdatePatio(); }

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
