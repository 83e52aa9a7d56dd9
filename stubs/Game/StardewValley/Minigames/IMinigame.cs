// Stand-in for the game's minigames.
namespace StardewValley.Minigames
{
    public partial interface IMinigame { }
}
