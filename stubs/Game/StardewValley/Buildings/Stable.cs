// Stand-in for the game's stable: the building that keeps a horse.
using Netcode;

namespace StardewValley.Buildings
{
    public partial class Stable : Building
    {
        public readonly NetGuid horseId = new();

        public Guid HorseId { get => this.horseId.Value; set => this.horseId.Value = value; }
    }
}
