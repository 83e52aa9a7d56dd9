// QuantumFarm's additions to the game's locations.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley
{
    public partial class GameLocation
    {
        public delegate void afterQuestionBehavior(Farmer who, string whichAnswer);
    }
}
