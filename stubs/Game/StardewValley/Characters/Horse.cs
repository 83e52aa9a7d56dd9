// Stand-in for the game's horses.
using Netcode;
using StardewValley.Network;

namespace StardewValley.Characters
{
    public partial class Horse : NPC
    {
        public readonly NetLong ownerId = new();
        public readonly NetMutex mutex = new();
        /// <summary>
        /// Not synced here, unlike the game.
        /// </summary>
        public Guid HorseId { get; set; }
        public Farmer? rider;
    }
}
