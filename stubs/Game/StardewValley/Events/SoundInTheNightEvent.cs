// Stand-in for the game's night sounds event (owl, meteorite, ...), chosen by its behavior number.
using Netcode;

namespace StardewValley.Events
{
    public partial class SoundInTheNightEvent : FarmEvent
    {
        private readonly NetInt behavior = new();

        public SoundInTheNightEvent(int which) => this.behavior.Value = which;
    }
}
