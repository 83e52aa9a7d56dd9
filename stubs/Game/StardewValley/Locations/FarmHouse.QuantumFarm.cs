// QuantumFarm's additions to the game's farmhouses: entry, kitchen, walls, cellar, renovation hooks and furniture.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace StardewValley.Locations
{
    public partial class FarmHouse
    {
        public Point getEntryLocation() => this.Map.Properties.TryGetValue("Entry", out var value) && value.ToString().Split(' ') is [var x, var y] ? new Point(int.Parse(x), int.Parse(y)) : new Point(3, 11);
        public Point getKitchenStandingSpot() => this.Map.Properties.TryGetValue("KitchenStandingLocation", out var value) && value.ToString().Split(' ') is [var x, var y] ? new Point(int.Parse(x), int.Parse(y)) : new Point(4, 5);
        public bool isTileOnWall(int x, int y) => this.getTileIndexAt(x, y, "Buildings") >= 0 && this.getTileIndexAt(x, y + 1, "Buildings") < 0;
        public int GetWallTopY(int x, int y) { while (y > 0 && this.getTileIndexAt(x, y - 1, "Buildings") >= 0) y--; return y; }
        public GameLocation? GetCellar() => Game1.getLocationFromName("Cellar" + (this is Cabin ? this.NameOrUniqueName.Replace("Cabin", "") : ""));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateForRenovation() { }

        /// <summary>
        /// The body is empty here, so the house keeps its current map. The game's version loads and
        /// applies the map for the given upgrade level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setMapForUpgradeLevel(int level) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void showSpouseRoom() { }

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
