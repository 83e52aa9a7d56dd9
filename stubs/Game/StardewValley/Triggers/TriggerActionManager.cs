// Stand-in for the game's trigger actions (data-driven actions registered by name).
using StardewValley.Delegates;

namespace StardewValley.Triggers
{
    public delegate bool TriggerActionDelegate(string[] args, TriggerActionContext context, out string error);

    public static partial class TriggerActionManager
    {
        public static readonly Dictionary<string, TriggerActionDelegate> Actions = new(StringComparer.OrdinalIgnoreCase);
        public static void RegisterAction(string name, TriggerActionDelegate action) => Actions[name] = action;
    }
}
