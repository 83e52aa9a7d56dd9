// Stand-in for SMAPI's per-screen state (StardewModdingAPI.Utilities.PerScreen): one value per local split screen.
namespace StardewModdingAPI.Utilities
{
    public class PerScreen<T>
    {
        private readonly Func<T> create;
        private readonly Dictionary<int, T> values = new();

        public PerScreen() : this(() => default!) { }

        public PerScreen(Func<T> createNewState) => this.create = createNewState;

        public T Value
        {
            get => this.GetValueForScreen(Context.ScreenId);
            set => this.SetValueForScreen(Context.ScreenId, value);
        }

        public T GetValueForScreen(int screenId)
        {
            if (!this.values.TryGetValue(screenId, out T? value))
                this.values[screenId] = value = this.create();
            return value;
        }

        public void SetValueForScreen(int screenId, T value) => this.values[screenId] = value;

        public IEnumerable<KeyValuePair<int, T>> GetActiveValues() => this.values.ToArray();

        public void ResetAllScreens() => this.values.Clear();
    }
}
