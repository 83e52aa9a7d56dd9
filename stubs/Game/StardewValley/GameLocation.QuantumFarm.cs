// QuantumFarm's additions to the game's locations.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley
{
    public partial class GameLocation
    {
    }
}
