// Stand-in for the game's stable: the building that keeps a horse.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Characters;

namespace StardewValley.Buildings
{
    public partial class Stable : Building
    {
        public readonly NetGuid horseId = new();

        public Guid HorseId { get => this.horseId.Value; set => this.horseId.Value = value; }

        /// <summary>The stable's horse, wherever it is.</summary>
        public Horse? getStableHorse()
        {
            Horse? found = null;
            Utility.ForEachLocation(location =>
            {
                found ??= location.characters.OfType<Horse>().FirstOrDefault(h => h.HorseId == this.HorseId);
                return found == null;
            });
            return found;
        }

        /// <summary>Brings the stable's horse, when nobody rides it, to the tile in front of the stable; a built stable without one gets its horse.</summary>
        public void grabHorse()
        {
            if (this.getStableHorse() == null && !this.isUnderConstruction() && this.GetParentLocation() is { } home)
                home.characters.Add(new Horse { HorseId = this.HorseId == Guid.Empty ? this.HorseId = Guid.NewGuid() : this.HorseId, Name = "Horse", currentLocation = home });
            if (this.getStableHorse() is { rider: null } horse && this.GetParentLocation() is { } location)
                Game1.warpCharacter(horse, location, new Vector2(this.tileX.Value + 1, this.tileY.Value + this.tilesHigh.Value));
        }
    }
}
