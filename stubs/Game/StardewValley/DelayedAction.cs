// Stand-in for the game's delayed actions: run once the host has passed their delay.
namespace StardewValley
{
    public partial class DelayedAction
    {
        private static readonly List<(Action Behavior, int TimeLeft)> Pending = new();

        public static void functionAfterDelay(Action func, int delay) => Pending.Add((func, delay));

        /// <summary>Passes time for the delayed actions, running those that are due.</summary>
        public static void Update(int elapsedMilliseconds)
        {
            var due = Pending.FindAll(p => p.TimeLeft <= elapsedMilliseconds);
            Pending.RemoveAll(p => p.TimeLeft <= elapsedMilliseconds);
            for (int i = 0; i < Pending.Count; i++)
                Pending[i] = (Pending[i].Behavior, Pending[i].TimeLeft - elapsedMilliseconds);
            due.ForEach(p => p.Behavior());
        }
    }
}
