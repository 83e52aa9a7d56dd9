// Stand-in for the Content Patcher framework: reads each owned pack's content.json and applies its Load and EditData actions.
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StardewModdingAPI;
using StardewModdingAPI.Events;

namespace ContentPatcher
{
    public class ModEntry : Mod
    {
        private readonly List<(IContentPack Pack, JObject Change)> changes = new();

        public override void Entry(IModHelper helper)
        {
            foreach (IContentPack pack in helper.ContentPacks.GetOwned())
                foreach (JObject change in pack.ReadJsonFile<JObject>("content.json")?["Changes"] ?? new JArray())
                    this.changes.Add((pack, change));
            helper.Events.Content.AssetRequested += this.OnAssetRequested;
        }

        private void OnAssetRequested(object? sender, AssetRequestedEventArgs e)
        {
            foreach (var (pack, change) in this.changes)
            {
                if (!((string?)change["Target"] ?? "").Split(',').Any(target => e.NameWithoutLocale.IsEquivalentTo(target.Trim())))
                    continue;
                // This stub applies only Load and EditData and never reads When conditions or
                // tokens, whereas Content Patcher also handles EditImage, EditMap and Include and
                // evaluates conditions and tokens.
                switch ((string?)change["Action"])
                {
                    case "Load":
                        string file = (string)change["FromFile"]!;
                        e.LoadFrom(() => pack.ModContent.Load<object>(file), AssetLoadPriority.Exclusive);
                        break;
                    case "EditData":
                        e.Edit(asset => Edit(asset.Data, (JObject?)change["Entries"] ?? new JObject()));
                        break;
                }
            }
        }

        /// <summary>Adds or replaces entries by key in a dictionary, or by Id in a list.</summary>
        private static void Edit(object data, JObject entries)
        {
            Type[] types = data.GetType().GetGenericArguments();
            foreach (var entry in entries)
            {
                if (data is IDictionary dictionary)
                    dictionary[Convert.ChangeType(entry.Key, types[0])] = entry.Value!.ToObject(types[1]);
                else if (data is IList list)
                {
                    object value = entry.Value!.ToObject(types[0])!;
                    int index = list.Cast<object>().ToList().FindIndex(item => item.GetType().GetProperty("Id")?.GetValue(item)?.ToString() == entry.Key);
                    if (index >= 0)
                        list[index] = value;
                    else
                        list.Add(value);
                }
            }
        }
    }
}
