// Stand-in for the game's farm animals: type, home, mood and produce as plain state.
using Netcode;
using StardewValley.Buildings;
using StardewValley.GameData.FarmAnimals;

namespace StardewValley
{
    public partial class FarmAnimal : Character
    {
        public readonly NetString type = new();
        public readonly NetLong myID = new();
        public readonly NetLong ownerID = new();
        public readonly NetInt age = new();
        public readonly NetString currentProduce = new();
        public readonly NetInt produceQuality = new();
        public readonly NetInt friendshipTowardFarmer = new();
        public readonly NetInt fullness = new();
        public readonly NetInt happiness = new();
        public readonly NetBool wasPet = new();
        public readonly NetBool hasEatenAnimalCracker = new();
        public Building? home;

        public FarmAnimal() { }

        public FarmAnimal(string type, long id, long ownerID)
        {
            this.type.Value = type;
            this.myID.Value = id;
            this.ownerID.Value = ownerID;
            this.Name = type;
        }

        public FarmAnimalData? GetAnimalData() => Game1.content.Load<Dictionary<string, FarmAnimalData>>("Data/FarmAnimals").GetValueOrDefault(this.type.Value);
        public bool isAdult() => this.age.Value >= (this.GetAnimalData()?.DaysToMature ?? 1);
        public void growFully() => this.age.Value = Math.Max(this.age.Value, this.GetAnimalData()?.DaysToMature ?? 1);
        /// <summary>
        /// This is empty here, but the game's version stops the animal's movement and current
        /// behaviour.
        /// </summary>
        public void StopAllActions() { }
    }
}
