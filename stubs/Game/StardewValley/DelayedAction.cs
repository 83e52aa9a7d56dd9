// Stand-in for the game's delayed actions: a behaviour run once its delay has passed (the host passes it with ticks).
namespace StardewValley
{
    public partial class DelayedAction
    {
        public int timeUntilAction;
        public Action? behavior;

        public static DelayedAction fadeAfterDelay(Action behaviorAfterFade, int delay)
        {
            var action = new DelayedAction { timeUntilAction = delay, behavior = behaviorAfterFade };
            Game1.delayedActions.Add(action);
            return action;
        }

        /// <summary>Counts down the delay and runs the behaviour when it ends; returns whether it ran.</summary>
        public bool update(int elapsedMilliseconds)
        {
            this.timeUntilAction -= elapsedMilliseconds;
            if (this.timeUntilAction > 0)
                return false;
            this.behavior?.Invoke();
            return true;
        }
    }
}
