// Stand-in for the game's game state queries (data conditions registered by name).
using StardewValley.Delegates;

namespace StardewValley
{
    public delegate bool GameStateQueryDelegate(string[] query, GameStateQueryContext context);

    public static partial class GameStateQuery
    {
        public static readonly Dictionary<string, GameStateQueryDelegate> Queries = new(StringComparer.OrdinalIgnoreCase);
        public static void Register(string queryKey, GameStateQueryDelegate queryDelegate) => Queries[queryKey] = queryDelegate;
    }
}
