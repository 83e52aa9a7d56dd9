// Stand-in for the game's farm animals: an id and a tile in a location's animals.
using Netcode;

namespace StardewValley
{
    public partial class FarmAnimal : Character
    {
        public readonly NetLong myID = new();

        public void StopAllActions() { }
    }
}
