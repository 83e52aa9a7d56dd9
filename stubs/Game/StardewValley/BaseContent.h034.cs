// Stand-in for the game's content: the Mini-Obelisk and Text Sign, and the off-farm placement message.
using StardewValley.GameData.BigCraftables;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterH034()
        {
            ExtendH034("Data/BigCraftables", new Dictionary<string, BigCraftableData>
            {
                ["238"] = new() { Name = "Mini-Obelisk", DisplayName = "Mini-Obelisk" },
                ["TextSign"] = new() { Name = "Text Sign", DisplayName = "Text Sign" },
            });
            ExtendH034("Strings/StringsFromCSFiles", new Dictionary<string, string> { ["OnlyPlaceOnFarm"] = "This can only be placed on a farm." });
        }

        /// <summary>Adds entries to a base dictionary asset, creating it if no other file did.</summary>
        private static void ExtendH034<T>(string name, Dictionary<string, T> entries)
        {
            Func<object>? previous = ContentCore.BaseAssets.GetValueOrDefault(name);
            ContentCore.BaseAssets[name] = () =>
            {
                var data = (Dictionary<string, T>?)previous?.Invoke() ?? new Dictionary<string, T>();
                foreach (var pair in entries)
                    data[pair.Key] = pair.Value;
                return data;
            };
        }
    }
}
