// Stand-in for the game's players: the movement lock that travel sets.
namespace StardewValley
{
    public partial class Farmer
    {
        public int freezePause;

        public bool CanMove { get; set; } = true;
    }
}
