// Stand-in for the game's delayed actions: a function run once its delay has passed.
namespace StardewValley
{
    public partial class DelayedAction
    {
        public static DelayedAction functionAfterDelay(Action func, int delay) => fadeAfterDelay(func, delay);
    }
}
