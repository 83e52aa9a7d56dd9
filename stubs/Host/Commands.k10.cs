// Host commands for QuantumFarm's paired-stable API helpers: the outside test runner passes the stables it holds.
using System.Reflection;
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddK10Commands()
        {
            this.Add("apiat", "apiat <modId> <method> [args]: as api, where an argument <location>@<x>,<y> passes the building on that tile", a => CallApiAt(a[0], a[1], a.Skip(2).ToArray()));
        }

        private static void CallApiAt(string modId, string methodName, string[] args)
        {
            object api = ModInfo.Find(modId)?.GetApi() ?? throw new ArgumentException($"no API for {modId}");
            MethodInfo method = api.GetType().GetMethod(methodName) ?? throw new ArgumentException($"no method {methodName}");
            object?[] values = method.GetParameters().Select((p, i) => args[i].Split('@', ',') is { Length: 3 } at
                ? Game1.getLocationFromName(at[0])!.getBuildingAt(new Vector2(int.Parse(at[1]), int.Parse(at[2])))
                : Convert.ChangeType(args[i], p.ParameterType)).ToArray();
            HostOutput.Print("API", $"{methodName} returned {method.Invoke(api, values)}");
        }
    }
}
