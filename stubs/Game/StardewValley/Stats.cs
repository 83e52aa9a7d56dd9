// Stand-in for the game's player statistics.
namespace StardewValley
{
    public partial class Stats
    {
        public uint DaysPlayed { get; set; } = 1;
    }
}
