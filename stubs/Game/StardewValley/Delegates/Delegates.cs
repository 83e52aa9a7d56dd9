// Stand-in for the contexts of game state queries and trigger actions, and the query delegate.
namespace StardewValley.Delegates
{
    public partial class GameStateQueryContext { }

    public partial class TriggerActionContext { }

    public delegate bool GameStateQueryDelegate(string[] query, GameStateQueryContext context);
}
