// QuantumFarm's additions to the game's farm animals: homes, position and the day update the host gates (growing up and the day's produce).
using System.Runtime.CompilerServices;
using StardewValley.Buildings;

namespace StardewValley
{
    public partial class FarmAnimal
    {
        public bool CanLiveIn(Building building) => this.GetAnimalData()?.House is not { } house || building.buildingType.Value.Contains(house);
        public string shortDisplayType() => this.type.Value.Split(' ').Last();
        public void reload(Building home) => this.home = home;
        public void setRandomPosition(GameLocation location) => this.Position = (location is Locations.FarmHouse house ? house.getRandomOpenPointInHouse(Game1.random) : new Microsoft.Xna.Framework.Vector2(3, 3)) * 64;

        /// <summary>Overnight the animal grows a day older; a grown animal that ate its fill has its produce ready, and it is hungry and unpetted again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void dayUpdate(GameLocation environment)
        {
            this.age.Value++;
            if (this.isAdult() && this.fullness.Value >= byte.MaxValue && this.GetAnimalData()?.ProduceItemId is { } produce)
                this.currentProduce.Value = produce;
            this.fullness.Value = 0;
            this.wasPet.Value = false;
        }
    }
}
