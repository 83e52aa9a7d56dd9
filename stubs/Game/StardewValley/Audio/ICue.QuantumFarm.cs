// Stand-in for the game's sound cue: its name.
namespace StardewValley.Audio
{
    public partial interface ICue
    {
        string Name { get; }
    }
}
