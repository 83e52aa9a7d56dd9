// Stand-in for the game's sound cue interface.
namespace StardewValley.Audio
{
    public partial interface ICue { }
}
