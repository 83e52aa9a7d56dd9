// Stand-in for the game's touch actions: a Back tile's TouchAction property runs the action registered under its first word.
using Microsoft.Xna.Framework;

namespace StardewValley
{
    public partial class GameLocation
    {
        public virtual void performTouchAction(string fullActionString, Vector2 playerStandingPosition)
        {
            string[] action = fullActionString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (action.Length > 0 && registeredTouchActions.TryGetValue(action[0], out var run))
                run(this, action, Game1.player, playerStandingPosition);
        }
    }
}
