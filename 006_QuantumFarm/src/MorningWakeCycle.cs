namespace QuantumFarm
{
    /// <summary>One reading of the morning countdown: seconds left, the joke to show, and whether to wake everyone.</summary>
    internal readonly record struct MorningWakeSnapshot(int SecondsRemaining, int JokeIndex, bool ForceWake);

    /// <summary>
    /// The host's end-of-night countdown. It starts at a wall-clock time with a first joke, counts
    /// down the auto-wake seconds, and moves to the next joke every joke interval.
    /// </summary>
    internal sealed class MorningWakeCycle
    {
        private long startedAt;
        private int firstJoke;

        public bool Active { get; private set; }

        /// <summary>The save-menu postfix drives the cycle only at end of night, with a new-day sync, once saving has begun or finished.</summary>
        public static bool CanUpdateFromSaveMenu(bool showingEndOfNight, bool hasSync, bool isSaving, bool hasSaved)
        {
            return showingEndOfNight && hasSync && (isSaving || hasSaved);
        }

        public void Begin(long now, int jokeIndex)
        {
            this.startedAt = now;
            this.firstJoke = jokeIndex;
            this.Active = true;
        }

        public void Reset()
        {
            this.Active = false;
            this.startedAt = 0;
            this.firstJoke = 0;
        }

        public MorningWakeSnapshot GetSnapshot(long now, int autoWakeSeconds, int jokeSeconds, int jokeCount)
        {
            long elapsed = Math.Max(0, now - this.startedAt) / 1000;
            int remaining = (int)Math.Max(0, autoWakeSeconds - elapsed);
            int joke = jokeCount <= 0 ? 0 : (int)((this.firstJoke + elapsed / Math.Max(1, jokeSeconds)) % jokeCount);
            return new MorningWakeSnapshot(remaining, joke, this.Active && remaining == 0);
        }
    }
}
