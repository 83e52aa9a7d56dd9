// Stand-in for the game's night sounds event (owl, meteorite, ...), chosen by its behavior number.
namespace StardewValley.Events
{
    public partial class SoundInTheNightEvent : FarmEvent { }
}
